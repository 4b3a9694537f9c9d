using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// A non-fatal advisory attached to a degraded result.
/// </summary>
/// <param name="Code">Machine-readable code, e.g. "stale_source".</param>
/// <param name="Message">Human-readable message.</param>
/// <param name="FieldPath">Response field path this warning concerns, e.g. "billable_hours"; null when result-level.</param>
public sealed record Warning(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("field_path")] string? FieldPath = null
);
