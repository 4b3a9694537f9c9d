/*
 * Fetches changed rows for one named procurement projection family and yields them as a single
 * batch. Each call reads the clock once, asks the source for rows modified since the caller's
 * cursor minus five minutes, and returns that clock reading as the next cursor. The overlap means
 * rows near a boundary can show up in two consecutive batches.
 */
using System.Globalization;
using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk.Procurement;

/// <summary>
/// Cursor-driven projection source over the procurement data source. One overlapping
/// window per <see cref="FetchChangesAsync"/> call; the cursor is the <c>O</c>-round-trip
/// of the window's <see cref="TimeProvider"/> now().
/// </summary>
public sealed class ProcurementProjectionFetcher : IProjectionFetcher
{
    /// <summary>
    /// A cursor at 12:00 asks the source for changes since 11:55.
    /// </summary>
    private static readonly TimeSpan OverlapWindow = TimeSpan.FromMinutes(5);

    private readonly IProcurementDataSource source;
    private readonly TimeProvider clock;

    public ProcurementProjectionFetcher(IProcurementDataSource source, TimeProvider clock)
    {
        this.source = source;
        this.clock = clock;
    }

    public async IAsyncEnumerable<ProjectionBatch> FetchChangesAsync(
        string projectionFamily,
        SyncCursor cursor,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // This is read before the source is queried, so rows changed during the query come back
        // again on the next call.
        var windowNow = clock.GetUtcNow().UtcDateTime;
        // The round-trip format keeps full precision and the UTC marker, so the next call's parse
        // recovers the same instant.
        var windowNowCursor = new SyncCursor(windowNow.ToString("O", CultureInfo.InvariantCulture));

        // Resume from the caller's cursor minus the overlap window; null means "from the beginning".
        var since = cursor is null
            ? (DateTime?)null
            : DateTime.Parse(cursor.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) - OverlapWindow;

        // All rows are buffered in memory and emitted together.
        var records = new List<ProjectionRecord>();
        switch (projectionFamily)
        {
            case ProjectionFamilies.PurchaseOrders:
                await foreach (var row in source.GetPurchaseOrdersModifiedSinceAsync(since, ct))
                {
                    records.Add(row);
                }

                break;
            case ProjectionFamilies.PurchaseOrderLines:
                await foreach (var row in source.GetPurchaseOrderLinesModifiedSinceAsync(since, ct))
                {
                    records.Add(row);
                }

                break;
            case ProjectionFamilies.GoodsReceipts:
                await foreach (var row in source.GetGoodsReceiptsModifiedSinceAsync(since, ct))
                {
                    records.Add(row);
                }

                break;
            default:
                throw new PluginQueryException(
                    "query_not_supported",
                    $"Unknown projection family '{projectionFamily}'.");
        }

        // Exactly one batch is yielded, even when it is empty, so the cursor still advances.
        yield return new ProjectionBatch(projectionFamily, records, windowNowCursor);
    }
}
