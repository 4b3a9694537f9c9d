using System;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// Provenance of a data-backed value.
/// </summary>
/// <param name="ConnectionId">UUID of the mapped connection that supplied the source report.</param>
/// <param name="ConnectorCode">Connector code, e.g. "kudu_leave_log".</param>
/// <param name="ExtractedAt">When the source was last read.</param>
/// <param name="SourceAsOf">The source's own as-of timestamp, when it reports one; null when unknown.</param>
/// <param name="CoverageStart">Coverage window start, ISO date ("yyyy-MM-dd", inclusive); null for unbounded lower.</param>
/// <param name="CoverageEndExclusive">Coverage window end, ISO date ("yyyy-MM-dd", exclusive); null for unbounded upper.</param>
/// <param name="IsLiveQuery">True when this read comes from a live source query rather than a materialised row.</param>
/// <param name="SourceReportUrl">Human-openable link to the source report; null when the connector does not expose one.</param>
/// <param name="SourceTimezone">IANA timezone for instant fields in this observation; null when not applicable.</param>
public sealed record SourceObservation(
    [property: JsonPropertyName("connection_id")] string ConnectionId,
    [property: JsonPropertyName("connector_code")] string ConnectorCode,
    [property: JsonPropertyName("extracted_at")] DateTime ExtractedAt,
    [property: JsonPropertyName("source_as_of")] DateTime? SourceAsOf,
    [property: JsonPropertyName("coverage_start")] string? CoverageStart,
    [property: JsonPropertyName("coverage_end_exclusive")] string? CoverageEndExclusive,
    [property: JsonPropertyName("is_live_query")] bool IsLiveQuery,
    [property: JsonPropertyName("source_report_url")] string? SourceReportUrl,
    [property: JsonPropertyName("source_timezone")] string? SourceTimezone)
{
    /// <summary>
    /// Builds a minimal observation. SourceAsOf, CoverageEndExclusive, SourceReportUrl and
    /// SourceTimezone are always null, so the coverage window is unbounded above. The start date is
    /// formatted with the invariant culture so it stays "yyyy-MM-dd" whatever the thread culture
    /// is, e.g. 2024-03-01 becomes "2024-03-01". A null coverageStart gives an unbounded lower
    /// bound.
    /// </summary>
    public static SourceObservation Of(string connectionId, string connectorCode, DateTime extractedAt,
                                       bool live, DateOnly? coverageStart = null) =>
        new(connectionId, connectorCode, extractedAt, null,
            coverageStart?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            null, live, null, null);
}
