using System.Runtime.CompilerServices;

namespace Quaberia.Insights.Connectors.Sdk.Catalog;

/// <summary>
/// Implements the projection families `projection-replication.md` defines
/// for the `catalog_core` Profile: `products` and `product_prices`.
///
/// The connector advertises `incremental_change_detection`, so the host
/// passes the previous checkpoint when it has one. Without a cursor the
/// fetcher reads every row; otherwise the cursor is parsed as the UTC
/// checkpoint written by the previous run.
///
/// A small overlap window is applied before the cursor on every incremental
/// run. The connector owns that compensation for its own source semantics:
/// SQL synchronization rows and source draft/publish time can share the same
/// timestamp, and the host must not need entity-specific overlap rules. The
/// projection sink remains idempotent by last-writer-wins.
/// </summary>
public sealed class CatalogProjectionFetcher : IProjectionFetcher
{
    // Long enough to cover normal SQL datetime precision and short
    // publication gaps between source row timestamp and SyncVersion.
    private static readonly TimeSpan OverlapWindow = TimeSpan.FromMinutes(5);

    private readonly ICatalogDataSource source;
    private readonly TimeProvider clock;

    public CatalogProjectionFetcher(ICatalogDataSource source, TimeProvider clock)
    {
        this.source = source;
        this.clock = clock;
    }

    public async IAsyncEnumerable<ProjectionBatch> FetchChangesAsync(
        string projectionFamily,
        SyncCursor? cursor,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The checkpoint is taken before any row is read, so rows changed while this run is
        // reading fall after it and are picked up again next run instead of being skipped.
        var checkpointUtc = clock.GetUtcNow().UtcDateTime;
        var nextCursor = new SyncCursor(checkpointUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));

        // A null cursor means a full read. Otherwise the stored round-trip string is parsed back
        // to UTC and moved five minutes earlier, so a cursor of 10:05:00Z reads rows changed since
        // 10:00:00Z.
        var since = cursor is null
            ? (DateTime?)null
            : DateTime.Parse(cursor.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal) - OverlapWindow;

        // All rows are buffered and returned as one batch, so the cursor is handed out only
        // together with the full set of rows it covers.
        var records = new List<ProjectionRecord>();
        switch (projectionFamily)
        {
            case ProjectionFamilies.Products:
                await foreach (var p in source.GetProductsModifiedSinceAsync(since, ct))
                {
                    records.Add(p);
                }
                break;

            case ProjectionFamilies.ProductPrices:
                await foreach (var p in source.GetPricesModifiedSinceAsync(since, ct))
                {
                    records.Add(p);
                }
                break;

            default:
                // An unknown family fails before any batch is yielded, so no cursor is issued for
                // it.
                throw new PluginQueryException(
                    "query_not_supported",
                    $"Unknown projection family '{projectionFamily}'.");
        }

        yield return new ProjectionBatch(projectionFamily, records, nextCursor);
    }
}
