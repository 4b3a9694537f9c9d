namespace Quaberia.Insights.Gateway.Service.Projections;

public sealed partial class SyncScheduler
{
    /// <summary>
    /// One run for one connection: each of its manifest's families is fetched from its stored
    /// cursor and every batch upserted. A failing family records its error and the run goes on
    /// with the next; the run's time becomes the connection's <see cref="Entry.LastRunUtc"/>.
    /// </summary>
    private async Task SyncOnceAsync(Entry entry, CancellationToken ct)
    {
        var connection = entry.Connection;
        var connectionId = connection.Config.ConnectionId;
        if (connection.Fetcher is null)
        {
            return;
        }

        await entry.RunGate.WaitAsync(ct);
        try
        {
            // StopAsync waits only for a run already in flight: an entry stopped (connection removed
            // or recreated) after the caller listed it must not write into the store again.
            lock (_gate)
            {
                if (!_entries.TryGetValue(connectionId, out var current) || current != entry)
                {
                    return;
                }
            }
            var syncUtc = _clock.GetUtcNow().UtcDateTime;
            foreach (var family in connection.Manifest.ProjectionFamilies)
            {
                try
                {
                    var cursor = await _store.GetCursorAsync(connectionId, family, ct);
                    await foreach (var batch in connection.Fetcher.FetchChangesAsync(family, cursor, ct))
                    {
                        await _store.UpsertBatchAsync(connectionId, batch, syncUtc, ct);
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Sync of {Family} failed for connection {ConnectionId}.", family, connectionId);
                    await _store.RecordSyncErrorAsync(connectionId, family, ex.Message, _clock.GetUtcNow().UtcDateTime, ct);
                }
            }
            entry.LastRunUtc = syncUtc;
            _logger.LogInformation("Synced connection {ConnectionId}.", connectionId);
        }
        finally
        {
            entry.RunGate.Release();
        }
    }
}
