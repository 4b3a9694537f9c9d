/*
 * Serves projection batches for three inventory families from an inventory data source, yielding
 * exactly one batch per call. Stock items and lots are always returned in full, while stock
 * movements are read incrementally from the time stored in the cursor, pulled back by a fixed
 * overlap. The next cursor is stamped from the clock before any data is read, so the next window
 * starts no later than the moment this read began.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Quaberia.Insights.Connectors.Sdk.Inventory;

public sealed class InventoryProjectionFetcher : IProjectionFetcher
{
    private IInventoryDataSource _source;

    private TimeProvider _clock;

    /// <summary>
    /// Subtracted from the cursor time for stock movements: a cursor of 10:00:00Z makes the read
    /// start at 09:55:00Z, so rows near the boundary may come back again.
    /// </summary>
    private static readonly TimeSpan OverlapWindow = TimeSpan.FromMinutes(5.0);

    public InventoryProjectionFetcher(IInventoryDataSource source, TimeProvider clock)
    {
        _source = source;
        _clock = clock;
    }

    public async IAsyncEnumerable<ProjectionBatch> FetchChangesAsync(string projectionFamily, SyncCursor? cursor, [EnumeratorCancellation] CancellationToken ct)
    {
        // Round-trip "O" format, which the parse on the stock-movement path reads back.
        SyncCursor nextCursor = new SyncCursor(_clock.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        List<ProjectionRecord> records;
        switch (projectionFamily)
        {
            case ProjectionFamilies.StockItems:
            {
                IReadOnlyList<StockItemProjection> stockItems = await _source.GetStockItemsAsync(ct);
                records = stockItems.ToList<ProjectionRecord>();
                break;
            }
            case ProjectionFamilies.Lots:
            {
                IReadOnlyList<LotProjection> lots = await _source.GetLotsAsync(ct);
                records = lots.ToList<ProjectionRecord>();
                break;
            }
            case ProjectionFamilies.StockMovements:
            {
                // With no cursor, since stays null and is passed through as is.
                DateTime? since = cursor != null ? DateTime.Parse(cursor.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) - OverlapWindow : null;
                records = new List<ProjectionRecord>();
                await foreach (StockMovementProjection row in _source.GetStockMovementsAsync(null, null, since, ct))
                {
                    records.Add(row);
                }
                break;
            }
            default:
                // Thrown before anything is yielded, so an unknown family produces no batch.
                throw new PluginQueryException("query_not_supported", $"Unknown projection family '{projectionFamily}'.");
        }
        // Yielded even when records is empty, so the caller still receives the new cursor.
        yield return new ProjectionBatch(projectionFamily, records, nextCursor);
    }
}
