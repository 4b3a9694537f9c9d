/*
 * Lists the parameter values each tool's query handler accepts, and narrows those lists by the
 * restrictions that apply to a tool. Contract reads a fixed table of report tools, falls back to
 * paging parameters for listing ids, and appends sort_direction to every report entry. Supported
 * and Limitations both call Contract for each tool and use Applying to pick the restrictions whose
 * tool groups include the tool's catalogue group. Supported strips rejected groupings from
 * group_by, while Limitations gathers the messages of restrictions that hit a grouping the tool
 * offers.
 */
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Platform;

namespace Quaberia.Insights.Connectors.Sdk;

public static class ToolParameters
{
    /// <summary>
    /// These helpers only fix the parameter name; the values come from each handler's own lists, so
    /// a suggestion changes whenever the handler's list does.
    /// </summary>
    static ParameterValues Grain(IReadOnlyList<string> values) => new("grain", values);

    static ParameterValues GroupBy(IReadOnlyList<string> values) => new("group_by", values);

    static ParameterValues OrderBy(IReadOnlyList<string> values) => new("order_by", values);

    /// <summary>
    /// Aged and Turnover are each shared by the receivables and payables entries, so both ledgers
    /// offer the same parameters.
    /// </summary>
    private static readonly ParameterValues[] Aged =
    [
        OrderBy(DocumentsQueryHandler.AgedOrderBys),
    ];

    private static readonly ParameterValues[] Turnover =
    [
        Grain(DocumentsQueryHandler.Grains),
        GroupBy(DocumentsQueryHandler.GroupBys),
        new ParameterValues("date_basis", DocumentsQueryHandler.DateBases),
        OrderBy(DocumentsQueryHandler.TurnoverOrderBys),
    ];

    /// <summary>
    /// Ordinal lookup means a tool id must match in exact case; any other casing misses the table
    /// and falls to the listing or empty branch.
    /// </summary>
    private static readonly Dictionary<string, ParameterValues[]> Reports = new(StringComparer.Ordinal)
    {
        ["receivables_get_aged_balances"] = Aged,
        ["payables_get_aged_balances"] = Aged,
        ["receivables_get_turnover"] = Turnover,
        ["payables_get_turnover"] = Turnover,
        ["inventory_get_valuation"] =
        [
            GroupBy(InventoryQueryHandler.ValuationGroupBys),
            OrderBy(InventoryQueryHandler.ValuationOrderBys),
        ],
        ["inventory_get_reorder_candidates"] =
        [
            OrderBy(InventoryQueryHandler.ReorderOrderBys),
        ],
        ["inventory_get_stock_cover"] =
        [
            OrderBy(InventoryQueryHandler.CoverOrderBys),
        ],
        ["inventory_get_stock_ageing"] =
        [
            OrderBy(InventoryQueryHandler.AgeingOrderBys),
        ],
        ["procurement_get_purchase_commitments"] =
        [
            GroupBy(ProcurementQueryHandler.CommitmentGroupBys),
            OrderBy(ProcurementQueryHandler.CommitmentOrderBys),
        ],
        ["procurement_get_supplier_performance"] =
        [
            Grain(ProcurementQueryHandler.Grains),
            GroupBy(ProcurementQueryHandler.PerformanceGroupBys),
            OrderBy(ProcurementQueryHandler.PerformanceOrderBys),
        ],
        ["sales_orders_get_order_summary"] =
        [
            Grain(SalesOrdersQueryHandler.Grains),
            GroupBy(SalesOrdersQueryHandler.SummaryGroupBys),
            OrderBy(SalesOrdersQueryHandler.SummaryOrderBys),
        ],
        ["sales_orders_get_backlog"] =
        [
            GroupBy(SalesOrdersQueryHandler.BacklogGroupBys),
            OrderBy(SalesOrdersQueryHandler.BacklogOrderBys),
        ],
    };

    /// <summary>
    /// The closed set of parameter values a tool accepts, for the catalogue and the prompt.
    /// Nothing outside what its executor would refuse is suggested.
    /// </summary>
    public static IReadOnlyList<ParameterValues> Contract(string toolId)
    {
        if (!Reports.TryGetValue(toolId, out var contract))
        {
            // A listing is paged by any field, over either direction.
            if (toolId.Contains("_list_", StringComparison.Ordinal))
            {
                // Reached only by ids absent from the table, so a report id that happened to
                // contain "_list_" would still get its table entry.
                return
                [
                    new ParameterValues("sort_by", ReferencePaging.SortFields),
                    new ParameterValues("sort_direction", ReferencePaging.SortDirections),
                ];
            }

            // An empty contract makes Supported leave the tool out and gives Limitations no
            // groupings to match.
            return [];
        }

        // sort_direction is added here rather than in the table, so for example
        // inventory_get_stock_cover yields order_by followed by sort_direction.
        return [.. contract, new ParameterValues("sort_direction", ReferencePaging.SortDirections)];
    }

    /// <summary>
    /// The parameter values each of these tools takes, with every grouping rejected by one of
    /// the <paramref name="restrictions"/> that apply to it left out.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<ParameterValues>> Supported
        (IEnumerable<string> tools, IReadOnlyList<Restriction> restrictions)
    {
        var supported = new Dictionary<string, IReadOnlyList<ParameterValues>>(StringComparer.Ordinal);

        foreach (var tool in tools)
        {
            // Union of the groupings rejected by every applying restriction; a restriction with
            // null GroupByValues adds nothing.
            var rejected = Applying(tool, restrictions)
                .SelectMany(r => r.GroupByValues ?? [])
                .ToHashSet(StringComparer.Ordinal);

            // Only group_by is narrowed, and it stays even when emptied: if it offers "a" and "b"
            // and "b" is rejected, Values becomes just "a".
            var contract = Contract(tool)
                .Select(p => p.Parameter == "group_by"
                    ? p with { Values = [.. p.Values.Where(v => !rejected.Contains(v))] }
                    : p)
                .ToList();

            // A tool that takes no parameters at all is left out.
            if (contract.Count > 0)
            {
                // Every report contract carries sort_direction, so only ids with an empty contract
                // are skipped.
                supported[tool] = contract;
            }
        }

        return supported;
    }

    /// <summary>
    /// The messages of those <paramref name="restrictions"/> applying to each of these tools
    /// that reject a grouping the tool offers.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Limitations
        (IEnumerable<string> tools, IReadOnlyList<Restriction> restrictions)
    {
        var limitations = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        foreach (var tool in tools)
        {
            // Only a restriction on a grouping the tool offers concerns it.
            var groupBy = Contract(tool).FirstOrDefault(p => p.Parameter == "group_by")?.Values
                       ?? [];

            // A null GroupByValues gives null, not true, so such a restriction is never reported;
            // a tool without group_by matches nothing.
            var restricted = Applying(tool, restrictions)
                .Where(r => r.GroupByValues?.Intersect(groupBy).Any() == true)
                .Select(r => r.Message)
                .ToList();

            if (restricted.Count > 0)
            {
                limitations[tool] = restricted;
            }
        }

        return limitations;
    }

    /// <summary>
    /// Restrictions are matched by tool group, not tool id; a tool unknown to ToolCatalogue gets
    /// none, keeping its full contract and no limitations.
    /// </summary>
    private static IEnumerable<Restriction> Applying(string tool, IReadOnlyList<Restriction> restrictions)
    {
        var group = ToolCatalogue.Find(tool)?.ToolGroup;

        return group is null
            ? []
            : restrictions.Where(r => r.ToolGroups.Contains(group));
    }
}
