namespace Quaberia.Ipc;

/// <summary>
/// Marks a class the IPC server may attach as the implementation of a contract
/// (<c>AddEndpoint&lt;TContract, TImpl&gt;</c>).
/// </summary>
public interface IIpcEndpoint
{
}
