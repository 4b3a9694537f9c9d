/*
 * Turns one request for a projection family into a single batch of changed rows, plus the cursor
 * for the next call. The cursor is the fetch start time as a round-trip "O" string. When it is
 * read back, five minutes are subtracted, so rows near the previous boundary are fetched again
 * rather than missed.
 */
using System.Runtime.CompilerServices;

namespace Quaberia.Insights.Connectors.Sdk.Parties;

/// <summary>
/// Fetch-mode projection adapter. It intentionally only
/// knows the projection families Parties can currently expose.
/// </summary>
public sealed class PartiesProjectionFetcher : IProjectionFetcher
{
    private readonly IPartiesDataSource source;
    private readonly TimeProvider clock;

    private static readonly TimeSpan OverlapWindow = TimeSpan.FromMinutes(5);

    public PartiesProjectionFetcher(IPartiesDataSource source, TimeProvider clock)
    {
        this.source = source;
        this.clock = clock;
    }

    public async IAsyncEnumerable<ProjectionBatch> FetchChangesAsync(
        string projectionFamily,
        SyncCursor? cursor,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Stamped before the query runs, so rows changed during the fetch still fall at or after
        // the next cursor.
        var nextCursor = new SyncCursor(clock.GetUtcNow().UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture));

        // A null cursor queries with no lower bound. For example, a cursor at 10:00 UTC gives a
        // since of 09:55 UTC.
        DateTime? since = cursor is null
            ? null
            : DateTime.Parse(cursor.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal) - OverlapWindow;

        var rows = new List<ProjectionRecord>();
        switch (projectionFamily)
        {
            case ProjectionFamilies.Parties:
                await using (var e = source.GetPartiesModifiedSinceAsync(since, ct).GetAsyncEnumerator())
                    while (await e.MoveNextAsync()) rows.Add(e.Current);
                break;
            case ProjectionFamilies.PartyActivities:
                await using (var e = source.GetActivitiesModifiedSinceAsync(since, ct).GetAsyncEnumerator())
                    while (await e.MoveNextAsync()) rows.Add(e.Current);
                break;
            // An unknown family throws before any batch is yielded, so the caller sees the error
            // on its first MoveNextAsync.
            default:
                throw new PluginQueryException("query_not_supported", $"Unknown projection family '{projectionFamily}'.");
        }

        yield return new ProjectionBatch(
            Family: projectionFamily,
            Rows: rows,
            NextCursor: nextCursor);
    }
}
