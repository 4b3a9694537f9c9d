using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk;

// ICompanyConnectionPicker's type-distinction mechanism WITHIN a single company: one dataset today, multiple
// (master/test/history) reachable later. GetReader(connectionId) is the seam — today it binds every
// connectionId to one shared per-company reader; later it routes by config row.
public interface IProjectionStore
{
    /// <summary>
    /// Every projection read is scoped by connection id, and callers get the reader from here
    /// rather than picking a concrete type.
    /// </summary>
    IProjectionReader GetReader(string connectionId);
    /// <summary>
    /// The cursor is kept per connection and family, so each family advances on its own watermark.
    /// </summary>
    Task<SyncCursor> GetCursorAsync(string connectionId, string family, CancellationToken ct);
    /// <summary>
    /// syncUtc is passed in separately instead of being read inside, so one sync run can stamp all
    /// of its batches with the same time.
    /// </summary>
    Task UpsertBatchAsync(string connectionId, ProjectionBatch batch, DateTime syncUtc, CancellationToken ct);
    /// <summary>
    /// Removes every stored projection for the connection, across all families.
    /// </summary>
    Task DeleteConnectionAsync(string connectionId, CancellationToken ct);
    Task<IReadOnlyList<FamilySyncStatus>> GetSyncStatusAsync(string connectionId, CancellationToken ct);

    /// <summary>
    /// The agent's connection_config.sync_interval_ms — the feeder host re-reads this each tick so a
    /// settings change takes effect without a backend restart; 5 minutes default.
    /// </summary>
    TimeSpan SyncInterval(string connectionId);
}
