using System.Collections.Concurrent;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Projections;

namespace Quaberia.Insights.Gateway.Service.Config;

/// <summary>
/// One connection as the gateway sees it: its refreshed config plus the connector plugin
/// instance and (for push-mode connectors) its projection fetcher. Immutable — config changes
/// swap in a fresh instance.
/// </summary>
public sealed record ActiveConnection(
    GatewayConnectionConfig Config,
    ConnectorManifest Manifest,
    IConnectorPlugin Plugin,
    IProjectionFetcher? Fetcher);

/// <summary>
/// The gateway's live, in-memory view of its configuration snapshot: the active connections and
/// their plugin instances. Owns the side effects of a config refresh (ADR-0009) — deleting a
/// removed connection's projections, recreating a changed connection with fresh local settings,
/// and starting/stopping its sync scheduler — and the query allow-list lookup the worker
/// enforces against (functional spec §10.3).
/// </summary>
public sealed class GatewayState(
    PluginRegistry plugins,
    ProjectionStore store,
    SyncScheduler scheduler,
    ConnectionSettingsFiles settingsFiles,
    SyncSettingsStore syncSettings,
    ILogger<GatewayState> logger)
{
    /// <summary>
    /// Serialises ApplyAsync, RecreateConnectionAsync and ClearAsync so their awaited stop and
    /// delete steps never interleave.
    /// </summary>
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    /// <summary>
    /// Guards only the dictionary; it is never held across an await, which the async gate is for.
    /// </summary>
    private readonly System.Threading.Lock _mapGate = new();
    private readonly Dictionary<string, ActiveConnection> _active =
        new(StringComparer.Ordinal);

    /// <summary>The last applied snapshot (null before the service's first successful config poll).</summary>
    public GatewayConfigSnapshot? Snapshot { get; private set; }

    /// <summary>The active connections, for the Service UI's state view.</summary>
    public IReadOnlyList<ActiveConnection> Connections
    {
        // Returns a copy so callers can enumerate without holding the lock.
        get { lock (_mapGate) return [.. _active.Values]; }
    }

    /// <summary>Looks up an active connection by id.</summary>
    public ActiveConnection? FindConnection(string connectionId)
    {
        lock (_mapGate) return _active.GetValueOrDefault(connectionId);
    }

    /// <summary>
    /// Looks up a query policy by query id in the current snapshot (functional spec §10.3), so a
    /// caller can check whether the id is approved for execution here at all.
    /// </summary>
    public GatewayQueryPolicy? FindQueryPolicy(string queryId) =>
        Snapshot?.Queries.FirstOrDefault(q => q.QueryId == queryId);

    /// <summary>
    /// Applies a refreshed snapshot: removes connections no longer present (deleting their
    /// projections and settings) and activates new ones. Connections whose connector type has
    /// no installed plugin are skipped.
    /// </summary>
    public async Task ApplyAsync(GatewayConfigSnapshot snapshot, CancellationToken ct)
    {
        // Honours cancellation while waiting, but once inside, the whole diff runs to completion
        // or throws.
        await _applyGate.WaitAsync(ct);
        try
        {
            var desired = new Dictionary<string, GatewayConnectionConfig>(StringComparer.Ordinal);
            foreach (var connection in snapshot.Connections)
            {
                // Filtering here keeps the later Activate call's null-forgiving plugin lookup
                // valid.
                if (plugins.Find(connection.ConnectorType) is null)
                {
                    logger.LogWarning(
                        "No plugin installed for connector type {ConnectorType}; skipping connection {ConnectionId}.",
                        connection.ConnectorType, connection.ConnectionId);
                    continue;
                }
                // A duplicate connection id in the snapshot keeps the last entry.
                desired[connection.ConnectionId] = connection;
            }

            List<string> removed;
            List<GatewayConnectionConfig> added;
            lock (_mapGate)
            {
                // Both lists are computed in one lock so they describe the same map state.
                removed = [.. _active.Keys.Where(id => !desired.ContainsKey(id))];
                // Connections already active are left untouched even if their config changed; only
                // RecreateConnectionAsync rebuilds one.
                added = [.. desired.Values.Where(c => !_active.ContainsKey(c.ConnectionId))];
            }

            foreach (var connectionId in removed)
            {
                // The scheduler is stopped before projections are deleted so no sync writes into a
                // store being cleared.
                await scheduler.StopAsync(connectionId);
                await store.DeleteConnectionAsync(connectionId, ct);
                settingsFiles.Delete(connectionId);
                syncSettings.RemoveConnection(connectionId);
                // The entry is removed last, so lookups still find it while its data is being torn
                // down.
                lock (_mapGate) _active.Remove(connectionId);
                logger.LogInformation("Removed connection {ConnectionId} and its projections.", connectionId);
            }

            foreach (var config in added)
            {
                Activate(config);
                logger.LogInformation(
                    "Added connection {ConnectionId} ({ConnectorType}).",
                    config.ConnectionId, config.ConnectorType);
            }

            // The snapshot is published only after all removals and additions succeed; an
            // exception leaves the previous snapshot in place.
            Snapshot = snapshot;
        }
        finally
        {
            _applyGate.Release();
        }
    }

    /// <summary>
    /// Recreates a connection from the current snapshot — stop its scheduler, delete its
    /// projections, drop the entry, re-activate with whatever local settings are now saved for
    /// it (ADR-0009, functional spec §7.3).
    /// </summary>
    public async Task RecreateConnectionAsync(string connectionId, CancellationToken ct)
    {
        await _applyGate.WaitAsync(ct);
        try
        {
            var config = Snapshot?.Connections.FirstOrDefault(c => c.ConnectionId == connectionId);
            // An id missing from the current snapshot, or skipped there for want of a plugin, is
            // silently ignored.
            if (config is null || Snapshot is null || plugins.Find(config.ConnectorType) is null)
            {
                return;
            }

            // Same stop-then-delete order as removal, but local settings files are kept so the new
            // instance picks them up.
            await scheduler.StopAsync(connectionId);
            await store.DeleteConnectionAsync(connectionId, ct);
            lock (_mapGate) _active.Remove(connectionId);
            Activate(config);
            logger.LogInformation("Recreated connection {ConnectionId} with new local settings.", connectionId);
        }
        finally
        {
            _applyGate.Release();
        }
    }

    /// <summary>
    /// Builds the plugin's <see cref="ConnectionConfig"/> from a gateway-refreshed snapshot
    /// entry, inlining any locally stored settings JSON (ADR-0009, functional spec §7.3). With
    /// no local settings saved for a connection, the cloud-supplied settings JSON is used.
    /// </summary>
    public ConnectionConfig ToConnectionConfig(GatewayConnectionConfig config) =>
        new(
            ConnectionId: config.ConnectionId,
            CompanyId: config.CompanyId,
            ConnectorType: config.ConnectorType,
            DisplayName: config.DisplayName,
            SettingsJson: settingsFiles.Load(config.ConnectionId) is { } local ? local
                : config.SettingsJson);

    private void Activate(GatewayConnectionConfig config)
    {
        // Callers only pass configs whose plugin lookup succeeded, either from ApplyAsync's filter
        // or a snapshot it accepted.
        var plugin = plugins.Find(config.ConnectorType)!;
        var connectionConfig = ToConnectionConfig(config);
        var active = new ActiveConnection(config, plugin.Manifest, plugin, plugin.CreateFetcher(connectionConfig));
        lock (_mapGate) _active[config.ConnectionId] = active;
        // Only connections whose plugin provides a fetcher get a sync scheduler; others are
        // registered but never scheduled.
        if (active.Fetcher is not null)
        {
            scheduler.Start(active);
        }
    }

    /// <summary>
    /// Stops every connection's scheduler, clears the active map and forgets the snapshot — for
    /// graceful host shutdown (ADR-0004 fail-safe restart).
    /// </summary>
    public async Task ClearAsync()
    {
        // Not cancellable, so shutdown always waits for any in-flight apply to finish.
        await _applyGate.WaitAsync();
        try
        {
            List<string> ids;
            // Ids are copied first because the awaited stops below must not run under the lock.
            lock (_mapGate) ids = [.. _active.Keys];
            foreach (var connectionId in ids)
            {
                await scheduler.StopAsync(connectionId);
            }
            lock (_mapGate) _active.Clear();
            Snapshot = null;
        }
        finally
        {
            _applyGate.Release();
        }
    }
}
