/*
 * Generic tool-envelope error codes, written in upper snake case. Several mirror lowercase
 * QueryErrorCodes values: NOT_FOUND, STALE_DATA and the UNSUPPORTED_* codes correspond to
 * not_found, stale_data and unsupported_*. Comparing across the two sets must therefore allow for
 * the difference in case.
 */
namespace Quaberia.Insights.Contracts;

public static class ToolErrorCodes
{
    public const string ValidationError = "VALIDATION_ERROR";
    public const string Forbidden = "FORBIDDEN";
    public const string NotFound = "NOT_FOUND";
    public const string UnsupportedTool = "UNSUPPORTED_TOOL";
    public const string SourceUnavailable = "SOURCE_UNAVAILABLE";
    public const string StaleData = "STALE_DATA";
    public const string RateLimited = "RATE_LIMITED";
    public const string Timeout = "TIMEOUT";
    public const string QueryTooLarge = "QUERY_TOO_LARGE";
    public const string NotConfigured = "NOT_CONFIGURED";
    public const string UnsupportedFilter = "UNSUPPORTED_FILTER";
    public const string UnsupportedField = "UNSUPPORTED_FIELD";
    public const string UnsupportedPeriod = "UNSUPPORTED_PERIOD";

    public const string AmbiguousIdentity = "AMBIGUOUS_IDENTITY";
    /// <summary>
    /// QueryErrorCodes refers to AccountDisabled and PlanLimitReached as the envelope siblings of
    /// tenant_disabled and the limit and registration codes.
    /// </summary>
    public const string AccountDisabled = "ACCOUNT_DISABLED";
    public const string PlanLimitReached = "PLAN_LIMIT_REACHED";
    public const string IncompatibleMetricsDimensions = "INCOMPATIBLE_METRICS_DIMENSIONS";
    public const string InsufficientHistory = "INSUFFICIENT_HISTORY";
    public const string DataQualityError = "DATA_QUALITY_ERROR";
}
