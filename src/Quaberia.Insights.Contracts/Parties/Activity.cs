namespace Quaberia.Insights.Contracts.Parties;

using System.Text.Json.Serialization;

/// <summary>Canonical customer interaction summary. Bodies are not part of the list shape.</summary>
public sealed record Activity(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("party")] EntityRef? Party,
    [property: JsonPropertyName("owner")] EntityRef? Owner,
    [property: JsonPropertyName("activity_type")] string ActivityType,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("occurred_at")] DateTime OccurredAt,
    [property: JsonPropertyName("due_at")] DateTime? DueAt,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source_status")] string? SourceStatus,
    [property: JsonPropertyName("summary")] string? Summary);
