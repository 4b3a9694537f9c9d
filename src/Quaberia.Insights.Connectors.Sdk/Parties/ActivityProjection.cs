namespace Quaberia.Insights.Connectors.Sdk.Parties;

/// <summary>
/// Preview projection for related party activities.
/// </summary>
public sealed record ActivityProjection(
    string Id,
    string EntityType,
    string SourceId,
    string PartyId,
    string? OwnerId,
    string? OwnerName,
    string ActivityType,
    string? Subject,
    DateTime OccurredUtc,
    DateTime? DueUtc,
    string Status,
    string? SourceStatus,
    string? Summary,
    DateTime? UpdatedUtc) : ProjectionRecord;
