namespace Quaberia.Insights.Contracts.Platform;

/// <summary>
/// Connection state wire values; ReauthorizationRequired means the connection needs new credentials
/// before it can read again.
/// </summary>
public static class ConnectionStates
{
    public const string Ready = "ready";
    public const string Syncing = "syncing";
    public const string Degraded = "degraded";
    public const string Offline = "offline";
    public const string ReauthorizationRequired = "reauthorization_required";
}

/// <summary>
/// Partial means a capability is only partly available.
/// </summary>
public static class Availabilities
{
    public const string Supported = "supported";
    public const string Partial = "partial";
}

/// <summary>Selected <c>health.check</c> <c>issues[].code</c> values (open convention). Demo organisations must be represented explicitly rather than looking like ordinary live health. <c>demo_organisation</c> is the organisation-level marker emitted by the MCP health tool; <c>organisation_inactive</c> is the organisation-level marker emitted when an account-disabled scope runs health in degraded mode.</summary>
public static class HealthIssueCodes
{
    /// <summary>
    /// Issue codes are an open convention, so callers must tolerate codes not listed here.
    /// </summary>
    public const string BaseCurrencyMissing = "base_currency_missing";
    public const string TimezoneUnmapped = "timezone_unmapped";
    public const string ProjectionStale = "projection_stale";
    public const string SyncFailed = "sync_failed";
    /// <summary>
    /// Emitted at organisation level when health runs in degraded mode for an account-disabled
    /// scope.
    /// </summary>
    public const string OrganisationInactive = "organisation_inactive";
    /// <summary>
    /// Emitted so a demo organisation never looks like ordinary live health.
    /// </summary>
    public const string DemoOrganisation = "demo_organisation";
}
