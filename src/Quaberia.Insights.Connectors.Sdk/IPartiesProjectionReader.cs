using Quaberia.Insights.Connectors.Sdk.Parties;

namespace Quaberia.Insights.Connectors.Sdk;

// Parallel to the other readers: parties + the systemic, party-linked activity reads. The transaction/job
// families' party link is projection shape, not derived at read time.
public interface IPartiesProjectionReader
{
    /// <summary>
    /// Party reads have no filter and return the full set.
    /// </summary>
    Task<IReadOnlyList<PartyProjection>> GetPartiesAsync(CancellationToken ct);
    /// <summary>
    /// Activities are scoped to the given party ids, so reading them needs those ids from
    /// GetPartiesAsync first.
    /// </summary>
    Task<IReadOnlyList<ActivityProjection>> GetActivitiesAsync(IReadOnlyList<string> partyIds, CancellationToken ct);
}
