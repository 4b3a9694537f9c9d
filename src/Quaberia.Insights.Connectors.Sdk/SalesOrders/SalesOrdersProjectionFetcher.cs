using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Quaberia.Insights.Connectors.Sdk.SalesOrders;

/// <summary>
/// The sales_orders projection fetcher for the SalesOrders / Quotes / Lines
/// projections.
///
/// Change-detection is overlap-and-dedupe, NOT cursor-threshold. The cursor value
/// the harness echoes back in ProjectionBatch.NextCursor is a textual echo ONLY —
/// this fetcher derives its overlap-backed read window from cursor.Value on the
/// next fetch, uses the current clock for the next cursor, and ignores
/// ProjectionParameters.SinceCursor and ProjectionParameters.IncludeHistory — an
/// override is a RECOVERABLE OVER-READ, never data loss.
///   Overlap / safety window. The fetch threshold is
///       cursor.Value - SalesOrdersProjectionFetcher.OverlapWindow, so a row
///       modified around the cursor instant is re-read rather than missed.
/// </summary>
public sealed class SalesOrdersProjectionFetcher : IProjectionFetcher
{
    private static readonly TimeSpan OverlapWindow = TimeSpan.FromMinutes(5);

    private readonly ISalesOrdersDataSource _source;
    private readonly TimeProvider _clock;

    public SalesOrdersProjectionFetcher(ISalesOrdersDataSource source, TimeProvider clock)
    {
        _source = source;
        _clock = clock;
    }

    public async IAsyncEnumerable<ProjectionBatch> FetchChangesAsync(
        string projectionFamily, SyncCursor cursor, [EnumeratorCancellation] CancellationToken ct)
    {
        // The next cursor is taken from the clock before any rows are read. A row changed while
        // the read is running is then newer than the next threshold and is picked up again on the
        // following fetch.
        var nextCursor = new SyncCursor(_clock.GetUtcNow().UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture));

        // A null cursor means there is no lower bound, so the source returns every row. Otherwise
        // the "O" text written on the previous fetch is parsed back as UTC and moved back by the
        // overlap. For example, a cursor of 10:00:00Z reads rows modified since 09:55:00Z.
        DateTime? fromUtc = cursor is null
            ? null
            : DateTime.Parse(cursor.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal) - OverlapWindow;

        // ProjectionParameters.SinceCursor / .IncludeHistory are intentionally
        // unused: an override is a recoverable over-read, never data loss.

        var batch = new List<ProjectionRecord>();

        // Each family reads from its own source method. Rows from the overlap come back again in
        // this batch.
        switch (projectionFamily)
        {
            case ProjectionFamilies.SalesOrders:
                await foreach (var row in _source.GetSalesOrdersModifiedSinceAsync(fromUtc, ct))
                {
                    batch.Add(row);
                }

                break;
            case ProjectionFamilies.SalesOrderLines:
                await foreach (var row in _source.GetSalesOrderLinesModifiedSinceAsync(fromUtc, ct))
                {
                    batch.Add(row);
                }

                break;
            case ProjectionFamilies.SalesQuotes:
                await foreach (var row in _source.GetQuotesModifiedSinceAsync(fromUtc, ct))
                {
                    batch.Add(row);
                }

                break;
            // This is an async iterator, so the exception surfaces on the first MoveNextAsync, not
            // at the call. No batch is yielded and the cursor does not advance.
            default:
                throw new PluginQueryException("query_not_supported", $"Unknown projection family '{projectionFamily}'.");
        }

        // Always yield (including an empty batch) carrying the advanced cursor.
        yield return new ProjectionBatch(projectionFamily, batch, nextCursor);
    }
}
