using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>
/// What the host hands a connector's settings control: the connection being configured (an empty
/// id while it is still to be created), its display name, and the host's save, which returns the
/// message to show and throws when the save is refused.
/// </summary>
public sealed record ConnectionSettingsContext(
    string ConnectionId,
    string DisplayName,
    Func<string, CancellationToken, Task<string>> Save)
{
    public Task<string> SaveAsync(string settingsJson, CancellationToken ct) => Save(settingsJson, ct);
}
