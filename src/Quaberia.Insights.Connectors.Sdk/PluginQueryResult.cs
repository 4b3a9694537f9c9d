using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>One query-key payload.</summary>
public sealed record PluginQueryResult(
    object Data,
    string? BaseCurrency,
    IReadOnlyList<string> Warnings,
    Quality Quality = null!,
    IReadOnlyList<UnavailableField> UnavailableFields = null!);
