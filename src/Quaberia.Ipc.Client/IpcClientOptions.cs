using System.Text.Json;

namespace Quaberia.Ipc.Client;

/// <summary>
/// Everything a client needs to reach and verify its service.
///
/// Prefer <see cref="IpcClientOptionsBuilder"/> over constructing this directly; the
/// builder has defaults and refuses to build an unsafe configuration.
/// </summary>
public sealed class IpcClientOptions
{
    /// <summary>Named pipe to connect to. No <c>\\.\pipe\</c> prefix.</summary>
    public required string PipeName { get; init; }

    /// <summary>
    /// Protocol version this build of the client expects.
    /// The server reports its own version right after connect; a mismatch fails
    /// the connection immediately and says why.
    /// </summary>
    public required int ExpectedProtocolVersion { get; init; }

    /// <summary>Contracts to expose as proxies.</summary>
    public required IReadOnlyList<Type> Contracts { get; init; }

    /// <summary>Callback objects the server may call back into us with.</summary>
    public required IReadOnlyList<(Type Contract, object Instance)> ClientCallbackTargets { get; init; }

    /// <summary>
    /// Who is allowed on the other end of the pipe, and how we confirm it.
    /// </summary>
    public required IpcServerIdentityRequirements ServerIdentity { get; init; }

    /// <summary>
    /// Lets the server impersonate this client while handling our calls.
    ///
    /// Off by default: it widens what a malicious server can do, and almost nothing
    /// in this application needs to act as its own caller.
    /// </summary>
    public bool AllowServerImpersonation { get; init; }

    /// <summary>How long to wait for the first connection before giving up.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reconnect automatically when the connection drops, using the same verification
    /// each time. A server restart (or an update) should not leave the UI dead.
    /// </summary>
    public bool AutoReconnect { get; init; } = true;

    /// <summary>Longest wait between reconnect attempts. Backoff doubles up to this.</summary>
    public TimeSpan MaxReconnectDelay { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Context that remote calls are marshalled back onto. Set this to the UI
    /// dispatcher when client callbacks touch UI state.
    /// </summary>
    public SynchronizationContext? SynchronizationContext { get; init; }

    /// <summary>Optional hook to tweak the JSON serializer (e.g. ISO string enums).</summary>
    public Action<JsonSerializerOptions>? ConfigureJson { get; init; }
}
