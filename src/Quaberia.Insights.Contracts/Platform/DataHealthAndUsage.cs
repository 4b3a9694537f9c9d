using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Platform;

/// <summary>
/// Data health status of a connection.
/// </summary>
public sealed record DataHealthResult(
    [property: JsonPropertyName("connection_id")] string ConnectionId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("checked_at")] DateTime? CheckedAt,
    [property: JsonPropertyName("last_successful_read_at")] DateTime? LastSuccessfulReadAt,
    [property: JsonPropertyName("last_failed_read_at")] DateTime? LastFailedReadAt,
    [property: JsonPropertyName("last_error_code")] string? LastErrorCode,
    [property: JsonPropertyName("historical_coverage_start")] DateOnly? HistoricalCoverageStart,
    [property: JsonPropertyName("coverage_note")] string? CoverageNote,
    [property: JsonPropertyName("issues")] IReadOnlyList<Warning> Issues);

/// <summary>
/// Usage of a connection within a billing period.
/// </summary>
public sealed record UsageResult(
    [property: JsonPropertyName("period_start")] DateTime PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] DateTime PeriodEndExclusive,
    [property: JsonPropertyName("limit")] int? Limit,
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("remaining")] int? Remaining,
    [property: JsonPropertyName("overage_allowed")] bool OverageAllowed,
    [property: JsonPropertyName("overage_calls")] int OverageCalls);

/// <summary>
/// Health information reported by a connector: historical coverage, issues and
/// an optional company profile.
/// </summary>
public sealed record ConnectorHealthReport(
    [property: JsonPropertyName("historical_coverage_start")] DateOnly? HistoricalCoverageStart,
    [property: JsonPropertyName("coverage_note")] string? CoverageNote,
    [property: JsonPropertyName("issues")] IReadOnlyList<Warning> Issues,
    [property: JsonPropertyName("profile")] CompanyProfile? Profile);

/// <summary>
/// Company-level metadata surfaced to the platform by a connector (fiscal year,
/// base currency, timezone). Optional — a connector that doesn't know one omits it.
/// </summary>
public sealed record CompanyProfile(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("base_currency")] string? BaseCurrency,
    [property: JsonPropertyName("timezone")] string? Timezone,
    [property: JsonPropertyName("fiscal_year_start_month")] int? FiscalYearStartMonth,
    [property: JsonPropertyName("fiscal_year_start_day")] int? FiscalYearStartDay,
    [property: JsonPropertyName("country_code")] string? CountryCode);
