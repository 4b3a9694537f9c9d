using Quaberia.Insights.Contracts.Platform;

namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>
/// Capability declaration for one connector; ParameterValues and Limitations are recomputed on
/// every read rather than stored.
/// </summary>
public sealed record ConnectorManifest(
    string ConnectorType,
    string DisplayName,
    string ConnectorVersion,
    IReadOnlyList<string> ToolGroups,
    IReadOnlyList<string> SupportedQueries,
    IReadOnlyList<string> ProjectionFamilies)
{
    // Connector-declared capability restrictions (empty by default).
    public IReadOnlyList<Restriction> Restrictions { get; init; } = Array.Empty<Restriction>();

    // Per-tool query parameter values, computed from the supported queries and restrictions.
    public IReadOnlyDictionary<string, IReadOnlyList<ParameterValues>> ParameterValues =>
        ToolParameters.Supported(SupportedQueries, Restrictions);

    // Declared capability gaps per tool, computed from the supported queries and restrictions.
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Limitations =>
        ToolParameters.Limitations(SupportedQueries, Restrictions);
}
