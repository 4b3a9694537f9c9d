namespace Quaberia.Ipc;

/// <summary>
/// An IPC-client proxy for <typeparamref name="TContract"/>.
/// </summary>
public interface IIpcClientProxy<out TContract> where TContract : class
{
    /// <summary>The proxy implementing <typeparamref name="TContract"/>.</summary>
    TContract Value { get; }
}
