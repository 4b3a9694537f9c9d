namespace Quaberia.Insights.Contracts;

/// <summary>Selected query-result <c>error.code</c> values. <c>stale_data</c> and <c>not_found</c> are dual-use: query-result errors and generic <see cref="ToolErrorCodes"/> envelope errors have the same code and remediation.</summary>
public static class QueryErrorCodes
{
    /// <summary>No upstream company/connection was configured or supplied for a source-data query.</summary>
    public const string CompanyNotConfigured = "company_not_configured";
    /// <summary>A supplied or configured company context is not authorized by the current grant/setup; no cross-company data is disclosed.</summary>
    public const string CompanyNotAuthorized = "company_not_authorized";
    /// <summary>More than one authorized connector matched and Quaberia did not choose or merge.</summary>
    public const string AmbiguousConnection = "ambiguous_connection";
    /// <summary>The requested connection is absent or not visible to the current account.</summary>
    public const string ConnectionNotFound = "connection_not_found";
    /// <summary>The requested connection exists but is not available for this query/source.</summary>
    public const string ConnectionNotAuthorized = "connection_not_authorized";
    /// <summary>The connector is offline or cannot receive the query now.</summary>
    public const string GatewayOffline = "gateway_offline";
    /// <summary>The connector or connection has reached its concurrent-query cap.</summary>
    public const string ConnectorBusy = "connector_busy";
    /// <summary>The query reached its deadline before a full result was returned.</summary>
    public const string DeadlineExceeded = "deadline_exceeded";
    /// <summary>The result exceeds the execution-source or transport cap.</summary>
    public const string ResultTooLarge = "result_too_large";
    /// <summary>The named subset selectors or fields are known but not safe/valid for this generic query.</summary>
    public const string InvalidQueryArguments = "invalid_query_arguments";
    /// <summary>The selected connector does not implement the generic GET bridge.</summary>
    public const string QueryNotSupported = "query_not_supported";
    /// <summary>The upstream system rate-limited the call; retry only after any retry hint.</summary>
    public const string ProviderRateLimited = "provider_rate_limited";
    /// <summary>The connector could not read because of upstream authentication, permission, or availability failure.</summary>
    public const string ConnectorUnavailable = "connector_unavailable";
    /// <summary>A connected company authorized query could not resolve a single company context (company ambiguity), so the query was not executed.</summary>
    public const string CompanyContextNotConfigured = "company_context_not_configured";
    /// <summary>The requested object is absent from the queried source inside an authorized company context. Raw data is not fabricated.</summary>
    public const string NotFound = "not_found";
    /// <summary>An explicit data-version constraint could not be satisfied; non-strict policies may use fresh Quaberia projections.</summary>
    public const string StaleData = "stale_data";
    /// <summary>A well-formed filter value is outside the describeSource-declared vocabulary for that field (the per-value sibling of <c>unsupported_field</c>).</summary>
    public const string UnsupportedFilter = "unsupported_filter";
    /// <summary>A filters/fields name is not supported for the requested object; the query result's own error code (not the generic contracts <c>ToolErrorCodes.UnsupportedField</c>).</summary>
    public const string UnsupportedField = "unsupported_field";
    /// <summary>A requested period is outside the source's retrievable window.</summary>
    public const string UnsupportedPeriod = "unsupported_period";
    /// <summary>The organisation is disabled (trial ended / suspended) — query-result sibling of <see cref="ToolErrorCodes.AccountDisabled"/>.</summary>
    public const string TenantDisabled = "tenant_disabled";
    /// <summary>The monthly tool-call cap is reached — query-result sibling of <see cref="ToolErrorCodes.PlanLimitReached"/>.</summary>
    public const string ToolCallLimitReached = "tool_call_limit_reached";
    /// <summary>The organisation has reached human-user access for the current plan — query-result sibling of <see cref="ToolErrorCodes.PlanLimitReached"/>.</summary>
    public const string UserLimitReached = "user_limit_reached";
    /// <summary>A new connected system would exceed the effective connection cap — query-result sibling of <see cref="ToolErrorCodes.PlanLimitReached"/>.</summary>
    public const string ConnectionLimitReached = "connection_limit_reached";
    /// <summary>A self-service assistant sign-in/MCP authorization attempt is stranded with no connected system — query-result sibling of <see cref="ToolErrorCodes.PlanLimitReached"/>; the user must connect a system before agent queries work.</summary>
    public const string RegistrationIncomplete = "registration_incomplete";
    /// <summary>Paid-only capability on an unpaid organisation — query-result sibling of <see cref="ToolErrorCodes.UnsupportedTool"/>.</summary>
    public const string PaymentRequired = "payment_required";

}
