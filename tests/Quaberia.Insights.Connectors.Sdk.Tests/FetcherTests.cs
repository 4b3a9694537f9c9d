/*
 * Drives the SDK's parties fetcher with a fixed clock and a recording data source to check how a
 * sync cursor becomes a read watermark and a next cursor. The source receives a watermark five
 * minutes before the cursor, or null when there is no cursor. The single batch carries the clock's
 * current time as its next cursor, whatever rows were read. A family the fetcher does not serve is
 * refused with query_not_supported.
 */
using System.Runtime.CompilerServices;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Parties;

namespace Quaberia.Insights.Connectors.Sdk.Tests;

public class FetcherTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A cursor at 10:00 reaches the source as 09:55, an overlap of five minutes. The next cursor
    /// is the clock's 12:00, written in round-trip UTC form.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("2026-03-01T10:00:00.0000000Z", "2026-03-01T09:55:00.0000000Z")]
    public async Task A_sync_reads_from_the_cursor_less_the_overlap_and_resumes_from_the_clock(string? cursor, string? watermark)
    {
        var source = new RecordingSource();
        var fetcher = new PartiesProjectionFetcher(source, new FixedClock(Now));

        var batches = new List<ProjectionBatch>();
        await foreach (var batch in fetcher.FetchChangesAsync(ProjectionFamilies.Parties, cursor is null ? null! : new SyncCursor(cursor), default))
            batches.Add(batch);

        var only = Assert.Single(batches);
        Assert.Equal(ProjectionFamilies.Parties, only.Family);
        Assert.Equal("2026-03-01T12:00:00.0000000Z", only.NextCursor.Value);
        // AdjustToUniversal turns the expected text into a UTC value. The next line checks Kind
        // separately, because DateTime equality ignores Kind.
        Assert.Equal(watermark is null ? null : DateTime.Parse(watermark, null, System.Globalization.DateTimeStyles.AdjustToUniversal), source.Watermark);
        Assert.True(source.Watermark is null or { Kind: DateTimeKind.Utc });
    }

    [Fact]
    public async Task An_unknown_family_is_refused_before_any_batch()
    {
        var fetcher = new PartiesProjectionFetcher(new RecordingSource(), new FixedClock(Now));
        var error = await Assert.ThrowsAsync<PluginQueryException>(async () =>
        {
            // The refusal surfaces only once the async stream is enumerated, so the loop must run
            // for the exception to appear.
            await foreach (var _ in fetcher.FetchChangesAsync(ProjectionFamilies.Products, null!, default)) { }
        });
        Assert.Equal("query_not_supported", error.Code);
    }

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>
    /// Remembers the last watermark either read received and yields no rows. The batch is therefore
    /// empty, and only cursor handling is under test.
    /// </summary>
    private sealed class RecordingSource : IPartiesDataSource
    {
        public DateTime? Watermark { get; private set; }

        public async IAsyncEnumerable<PartyProjection> GetPartiesModifiedSinceAsync(DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
        {
            Watermark = watermarkUtc;
            await Task.CompletedTask;
            yield break;
        }

        public async IAsyncEnumerable<ActivityProjection> GetActivitiesModifiedSinceAsync(DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
        {
            Watermark = watermarkUtc;
            await Task.CompletedTask;
            yield break;
        }
    }
}
