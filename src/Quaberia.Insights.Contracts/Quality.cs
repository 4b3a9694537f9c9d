using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// Per-field data quality. Instances are immutable records built through <c>with</c> expressions.
/// </summary>
/// <param name="Status">complete | sampled | thresholded | stale | protected.</param>
/// <param name="SourceRowCount">Rows from which the value was derived; null when the source did not report a row count.</param>
/// <param name="IsSampled">True when the value is computed on a sample rather than the full population.</param>
/// <param name="IsThresholded">True when a disclosure threshold withheld or coarsened the value.</param>
/// <param name="SamplingFraction">Decimal fraction as a string (e.g. "0.18" = 18%); null when unsampled.</param>
/// <param name="CoverageNote">Human-readable coverage statement; null when complete.</param>
public sealed record Quality(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source_row_count")] int? SourceRowCount,
    [property: JsonPropertyName("is_sampled")] bool IsSampled,
    [property: JsonPropertyName("is_thresholded")] bool IsThresholded,
    [property: JsonPropertyName("sampling_fraction")] string? SamplingFraction,
    [property: JsonPropertyName("coverage_note")] string? CoverageNote
)
{
    /// <summary>
    /// Baseline for a fully observed value: unsampled, not thresholded, and with no row count,
    /// sampling fraction or coverage note. Degraded variants are derived from it with with
    /// expressions, so any change here shifts every such variant. SourceRowCount stays null here,
    /// meaning no row count was reported, not a count of zero.
    /// </summary>
    public static readonly Quality Complete = new("complete", null, false, false, null, null);
}
