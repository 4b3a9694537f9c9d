using Quaberia.Insights.Contracts.Catalog;
using Quaberia.Insights.Contracts.Inventory;
using Quaberia.Insights.Contracts.Parties;
using Quaberia.Insights.Contracts.Payables;
using Quaberia.Insights.Contracts.Procurement;
using Quaberia.Insights.Contracts.Receivables;
using Quaberia.Insights.Contracts.SalesOrders;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// Curated tool catalogue: the tool registry, a curated list.
/// </summary>
public static class ToolCatalogue
{
    /// <summary>Added to every tool description.</summary>
    public const string BaseCurrencyNote =
        " All monetary values are in the company's base currency — report amounts using the"
        + " baseCurrency field returned in the response; never assume USD.";

    /// <summary>
    /// Every tool this build knows about, implemented and placeholder alike.
    /// Read via <see cref="Find"/>; order is the catalogue's own (group by group).
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        .. InventoryToolGroup.Definitions,
        .. PartiesToolGroup.Definitions,
        .. CatalogToolGroup.Definitions,
        .. ReceivablesToolGroup.Definitions,
        .. PayablesToolGroup.Definitions,
        .. SalesOrdersToolGroup.Definitions,
        .. ProcurementToolGroup.Definitions,
    ];

    /// <summary>
    /// Built once from All at type load; ToDictionary throws on a duplicate tool id, so two groups
    /// declaring the same id make the whole catalogue fail to initialise rather than one silently
    /// shadowing the other. Lookup is ordinal, so ids match case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, ToolDefinition> ById = All.ToDictionary(
        t => t.ToolId,
        StringComparer.Ordinal);

    /// <summary>Only the implemented tools — the set the orchestrator layer may actually call.</summary>
    public static readonly IReadOnlyList<ToolDefinition> Implemented = All
        .Where(t => t.Status == ToolStatus.Implemented)
        .ToArray();

    /// <summary>
    /// Eval query_family codes for the tools this build implements.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedQueries = Implemented
        .Select(t => t.ToolId)
        .ToArray();

    /// <summary>
    /// Returns the implemented tool with <paramref name="toolId"/>, or <c>null</c> if it isn't one
    /// (planned but unimplemented — status != Implemented — or simply not in the catalogue at
    /// all).
    /// </summary>
    public static ToolDefinition? Find(string toolId)
    {
        // Planned tools stay in ById so they can be listed, but this check keeps them from being
        // returned; a known but unimplemented id gives the same null as an unknown one.
        return ById.TryGetValue(toolId, out var definition) && definition.Status == ToolStatus.Implemented
            ? definition
            : null;
    }
}
