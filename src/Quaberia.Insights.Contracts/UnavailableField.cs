using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// A field that was expected but could not be computed, recorded explicitly so the absence stays visible.
/// </summary>
/// <param name="FieldPath">Response field path that is unavailable, e.g. "supplier_rebate_indexed".</param>
/// <param name="Reason">missing_source | source_not_observed | missing_material_outputs | excluded_by_disclosure | not_computed_in_domain.</param>
/// <param name="Detail">Human-readable detail.</param>
public sealed record UnavailableField(
    [property: JsonPropertyName("field_path")] string FieldPath,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("detail")] string? Detail = null
);
