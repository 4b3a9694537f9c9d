/*
 * Carries one family's last sync time, last failure time and last error.
 */
namespace Quaberia.Insights.Connectors.Sdk;

public sealed record FamilySyncStatus(
    string Family,
    DateTime? LastSyncUtc,
    DateTime? LastFailedUtc,
    string? LastError);
