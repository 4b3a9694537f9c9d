namespace Quaberia.Insights.Contracts.Platform;

using System.Text.Json.Serialization;

/// <summary>
/// Metadata for a managed connection shown in connection listing calls.
/// </summary>
public sealed record ConnectionInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("company_id")] string CompanyId,
    [property: JsonPropertyName("connector_type")] string ConnectorType,
    [property: JsonPropertyName("connector_name")] string ConnectorName,
    [property: JsonPropertyName("source_scope_label")] string SourceScopeLabel,
    [property: JsonPropertyName("execution_mode")] string ExecutionMode,
    [property: JsonPropertyName("group_codes")] IReadOnlyList<string> GroupCodes,
    [property: JsonPropertyName("primary_for_group_codes")] IReadOnlyList<string> PrimaryForGroupCodes,
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// Paginated list of managed connections.
/// </summary>
public sealed record ConnectionList(
    [property: JsonPropertyName("items")] IReadOnlyList<ConnectionInfo> Items,
    [property: JsonPropertyName("page")] Page Page);
