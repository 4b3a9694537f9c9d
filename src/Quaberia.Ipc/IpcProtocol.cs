namespace Quaberia.Ipc;

/// <summary>
/// IPC-specific protocol constants: reserved method names for the control protocol.
/// </summary>
public static class IpcProtocol
{
    /// <summary>The protocol version method.</summary>
    public const string ProtocolVersionMethod = "$/quaberia/protocolVersion";

    /// <summary>The ping method.</summary>
    public const string PingMethod = "$/quaberia/ping";

    /// <summary>The prefix for IPC control method names.</summary>
    public const string ReservedPrefix = "$/";
}
