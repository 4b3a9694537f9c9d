using System.IO;

namespace Quaberia.Insights.Gateway.Service.Config;

/// <summary>
/// Local gateway service settings. In production this is supplanted by the cloud-distributed
/// config snapshot; the values here are local defaults and overrides.
/// </summary>
public sealed class GatewayOptions
{
    /// <summary>
    /// Configuration section name these options bind from.
    /// </summary>
    public const string Section = "Gateway";

    /// <summary>
    /// Root directory for enrolment state, refreshed snapshots, and the local projection store.
    /// </summary>
    public string DataDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Quaberia.Insights.Gateway");

    /// <summary>How often the scheduler considers each connection (per ADR-0006).</summary>
    public int SyncIntervalSeconds { get; set; } = 300;

    /// <summary>
    /// When true, protects the device key and connection settings with the current Windows user key instead of
    /// service LocalSystem key. Use only for interactive per-user development on Windows.
    /// </summary>
    public bool UseCurrentUserKeyScope { get; set; }

    /// <summary>
    /// URL of the client-downloads feed the auto-updater polls for new signed releases
    /// (functional spec §14.1, ADR-0007) — the same feed the wizard uses to fetch the connector
    /// marketplace. Overridable for tests and for pointing at a non-default feed without
    /// rebuilding.
    /// </summary>
    public string UpdateUrl { get; set; } = "https://downloads.example/files/insights/";
}
