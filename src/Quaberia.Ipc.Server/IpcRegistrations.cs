using StreamJsonRpc;

namespace Quaberia.Ipc.Server;

/// <summary>A contract the server offers and the scoped class that implements it.</summary>
internal sealed record IpcEndpointRegistration(Type Contract, Type Implementation);

/// <summary>A contract the server may invoke on a connected client.</summary>
internal sealed record IpcClientCallbackRegistration(Type Contract);

/// <summary>
/// The proxies to the client's callbacks on one connection; scoped, so each connection has its own.
/// </summary>
internal sealed class IpcClientProxyRegistry
{
    private readonly Dictionary<Type, object> _proxies = new();

    /// <summary>Attaches a proxy for every registered callback contract to the connection's rpc.</summary>
    public void Attach(JsonRpc rpc, IEnumerable<IpcClientCallbackRegistration> callbacks)
    {
        foreach (IpcClientCallbackRegistration callback in callbacks)
        {
            _proxies[callback.Contract] = rpc.Attach(callback.Contract, new JsonRpcProxyOptions
            {
                MethodNameTransform = IpcNaming.MethodTransform(callback.Contract),
                EventNameTransform = IpcNaming.MethodTransform(callback.Contract)
            });
        }
    }

    public TContract Get<TContract>() where TContract : class =>
        _proxies.TryGetValue(typeof(TContract), out object? proxy)
            ? (TContract)proxy
            : throw new IpcConfigurationException(
                $"No client callback '{typeof(TContract).Name}' on this connection. Call " +
                $"AddClientCallback<{typeof(TContract).Name}>() in AddQuaberiaIpcServer(...).");
}

/// <summary>The calling connection's proxy for <typeparamref name="TContract"/>.</summary>
internal sealed class IpcClientProxy<TContract>(IpcClientProxyRegistry registry) : IIpcClientProxy<TContract>
    where TContract : class
{
    public TContract Value => registry.Get<TContract>();
}
