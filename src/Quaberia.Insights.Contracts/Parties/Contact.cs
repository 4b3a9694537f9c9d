namespace Quaberia.Insights.Contracts.Parties;

using System.Text.Json.Serialization;

/// <summary>Unified contact/person record. Personal details are policy controlled.</summary>
public sealed record Contact(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("organisation")] EntityRef? Organisation,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("job_title")] string? JobTitle,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source_status")] string? SourceStatus);
