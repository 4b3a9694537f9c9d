using System.Text.Json;
using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk;

// What the agent calls on the Plugin_{ConnectorType} LaneConnection. The first plugin families are the curated
// modules (catalog, countries, currencies, customers, suppliers); the method set grows additively.
// Gateway connectors (REST + webhooks) carry this too as a thin variant.
public interface IConnectorPlugin
{
    /// <summary>
    /// The manifest identifies the plugin to the loader and agent before any query or health call
    /// is made.
    /// </summary>
    ConnectorManifest Manifest { get; }
    /// <summary>
    /// Cancellation flows through from the caller, so a long vendor query has to observe the token
    /// rather than run to completion.
    /// </summary>
    Task<PluginQueryResult> ExecuteAsync(PluginQueryRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Health is checked per connection id, so one plugin instance can answer for several
    /// configured connections.
    /// </summary>
    Task<ConnectionHealth> CheckHealthAsync(string connectionId, CancellationToken cancellationToken);

    /// <summary>
    /// The connector's scheduled-projection pull/apply service — sync logic that's exactly as code-shaped as the
    /// data path next to it, delivered (like the plugin itself) as a per-tenant extension inside the connector's
    /// folder so it upgrades on its own cadence. MAY be a trivial no-op for connectors with nothing periodic to
    /// pull. Replaces an agent-side per-connector feeder: the "plugins are query-only, hosting is one-shot"
    /// restriction no longer holds since we own the loader now.
    /// </summary>
    IProjectionFetcher CreateFetcher(ConnectionConfig connection);
}

// The sync contract a connector's folder-shipped fetcher implements; the agent feeder host (owned by an Agent
// instance, not the loader-shared core — agent tenancy rule) drives it and uploads each batch + cursor. Source
// lag: late-arriving documents (recorded earlier than the watermark) are picked up on the next full
// reconciliation pass — the cursor advances on the modified timestamp, not the document date.
public interface IProjectionFetcher
{
    /// <summary>
    /// Batches stream one at a time, so the host can upload each batch with its cursor before the
    /// next is fetched; a fetcher with nothing to pull may yield no batches at all.
    /// </summary>
    IAsyncEnumerable<ProjectionBatch> FetchChangesAsync(string projectionFamily, SyncCursor cursor, CancellationToken cancellationToken);
}
