/*
 * Four immutable records, each carrying an update's version string, with value equality; only
 * UpdateResponsePayload adds an Install flag.
 */
namespace Quaberia.Insights.Gateway.Contracts;

public sealed record UpdateAvailableEvent(string Version);

public sealed record UpdateInstallingEvent(string Version);

public sealed record UpdateResponsePayload(string Version, bool Install);

public sealed record UpdateCheckResult(string Version);
