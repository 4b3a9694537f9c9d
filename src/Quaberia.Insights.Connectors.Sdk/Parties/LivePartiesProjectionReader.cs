/*
 * Reads every party, or every activity, that the data source streams for a null watermark and
 * buffers them in a list. Callers get one complete snapshot per call rather than incremental
 * changes.
 */
namespace Quaberia.Insights.Connectors.Sdk.Parties;

/// <summary>
/// Host-side projection provider backed by the parties data source.
/// </summary>
public sealed class LivePartiesProjectionReader : IPartiesProjectionReader
{
    private readonly IPartiesDataSource source;

    public LivePartiesProjectionReader(IPartiesDataSource source)
    {
        this.source = source;
    }

    public async Task<IReadOnlyList<PartyProjection>> GetPartiesAsync(CancellationToken ct)
    {
        var rows = new List<PartyProjection>();
        // A null watermark passes no lower bound to the source, and the stream is fully drained
        // before the list is returned.
        await foreach (var row in source.GetPartiesModifiedSinceAsync(watermarkUtc: null, ct))
            rows.Add(row);
        return rows;
    }

    public async Task<IReadOnlyList<ActivityProjection>> GetActivitiesAsync(
        IReadOnlyList<string> partyIds,
        CancellationToken ct)
    {
        var rows = new List<ActivityProjection>();
        await foreach (var row in source.GetActivitiesModifiedSinceAsync(watermarkUtc: null, ct))
            rows.Add(row);
        return rows;
    }
}
