using Quaberia.Insights.Connectors.Sdk.Parties;

namespace Quaberia.Insights.Connectors.Sdk.Parties;

// Companies, persons, contacts — plus the systemic per-JOB_TYPE activity read.
public interface IPartiesDataSource
{
    /// <summary>
    /// A null watermark returns all parties, and so does a full refresh.
    /// </summary>
    IAsyncEnumerable<PartyProjection> GetPartiesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
    /// <summary>
    /// Activities follow the same watermark as parties but advance on their own cursor.
    /// </summary>
    IAsyncEnumerable<ActivityProjection> GetActivitiesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
}
