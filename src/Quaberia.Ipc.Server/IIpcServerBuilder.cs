using Microsoft.Extensions.DependencyInjection;

namespace Quaberia.Ipc.Server;

/// <summary>Returned from AddQuaberiaIpcServer; registers endpoints, client callbacks and authorization.</summary>
public interface IIpcServerBuilder
{
    /// <summary>
    /// Registers a contract and its implementation. The contract must be an interface.
    /// </summary>
    IIpcServerBuilder AddEndpoint<TContract, TImpl>()
        where TContract : class
        where TImpl : class, TContract, IIpcEndpoint;

    /// <summary>Declares a contract the SERVER can invoke on a connected client.</summary>
    IIpcServerBuilder AddClientCallback<TContract>() where TContract : class;

    /// <summary>Registers the authorization policy.</summary>
    IIpcServerBuilder AddAuthorization<TPolicy>() where TPolicy : class, IIpcAuthorizationPolicy;
}
