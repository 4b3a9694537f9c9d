using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk;

// Parallel to IProjectionStore: the backend's tenant/connection_config persistence, versioned
// payloads, no plaintext credentials after save — the agent's only other path to routing state.
public interface IConnectionStore
{
    /// <summary>
    /// Returns the stored configuration; secrets are read through GetSecretsAsync instead.
    /// </summary>
    Task<ConnectionConfig> GetAsync(string connectionId, CancellationToken ct);
    Task<string> GetSecretsAsync(string connectionId, CancellationToken ct);
    /// <summary>
    /// Takes the secrets as one string and returns a list of strings.
    /// </summary>
    Task<IReadOnlyList<string>> SetSecretsAsync(string connectionId, string secrets, CancellationToken ct);
    /// <summary>
    /// Status is a plain string, so the caller is responsible for passing a value the store will
    /// accept.
    /// </summary>
    Task SetStatusAsync(string connectionId, string status, CancellationToken ct);
}
