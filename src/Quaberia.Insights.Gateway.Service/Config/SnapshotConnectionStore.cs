using Quaberia.Insights.Connectors.Sdk;

namespace Quaberia.Insights.Gateway.Service.Config;

/// <summary>
/// A read-only <see cref="IConnectionStore"/> backed by the gateway's config snapshot — so "is
/// this connection configured?" is answered locally from what the cloud already sent down, with
/// no cloud round trip (ADR-0005, functional spec §7.3). Storing secrets is not supported and
/// status updates are ignored; the cloud is the system of record for connection metadata.
/// </summary>
public sealed class SnapshotConnectionStore(IServiceProvider services) : IConnectionStore
{
    /// <inheritdoc />
    public Task<ConnectionConfig?> GetAsync(string connectionId, CancellationToken ct)
    {
        // GatewayState is resolved lazily on each call rather than through the constructor.
        var state = services.GetRequiredService<GatewayState>();
        var config = state.FindConnection(connectionId)?.Config;
        // Only active connections count as configured; ones skipped for a missing plugin return
        // null.
        return Task.FromResult<ConnectionConfig?>(config is null ? null : state.ToConnectionConfig(config));
    }

    /// <inheritdoc />
    public Task<string?> GetSecretsAsync(string connectionId, CancellationToken ct) =>
        // Secrets are never sent to the gateway (ADR-0008, ADR-0009).
        Task.FromResult<string?>(null);

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> SetSecretsAsync(string connectionId, string secrets, CancellationToken ct) =>
        throw new NotSupportedException("The desktop gateway does not store connection secrets yet.");

    /// <inheritdoc />
    public Task SetStatusAsync(string connectionId, string status, CancellationToken ct) =>
        Task.CompletedTask;
}
