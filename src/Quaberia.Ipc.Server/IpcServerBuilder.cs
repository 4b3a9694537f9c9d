/*
 * Records IPC endpoints, client callbacks and the authorization policy into the service collection
 * it was given, returning itself so calls chain. It keeps no state beyond that collection, and
 * each call only adds descriptors.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Quaberia.Ipc.Server;

internal sealed class IpcServerBuilder : IIpcServerBuilder
{
    private readonly IServiceCollection _services;

    public IpcServerBuilder(IServiceCollection services)
    {
        _services = services;
    }

    public IIpcServerBuilder AddEndpoint<TContract, TImpl>()
        where TContract : class
        where TImpl : class, TContract, IIpcEndpoint
    {
        // Checked at registration time, so a class contract fails at startup rather than at first
        // use.
        if (!typeof(TContract).IsInterface)
        {
            throw new IpcConfigurationException(
                "IPC contract '" + typeof(TContract).Name + "' must be an interface. Proxy generation " +
                "and method-name prefixing both key off the interface type.");
        }

        // Scoped, so each DI scope resolves its own implementation instance.
        _services.AddScoped<TImpl>();
        // Each call adds another record, so registering a contract twice yields two.
        _services.AddSingleton(new IpcEndpointRegistration(typeof(TContract), typeof(TImpl)));

        return this;
    }

    public IIpcServerBuilder AddClientCallback<TContract>() where TContract : class
    {
        if (!typeof(TContract).IsInterface)
        {
            throw new IpcConfigurationException(
                "IPC client callback contract '" + typeof(TContract).Name + "' must be an interface.");
        }

        _services.AddSingleton(new IpcClientCallbackRegistration(typeof(TContract)));
        return this;
    }

    public IIpcServerBuilder AddAuthorization<TPolicy>() where TPolicy : class, IIpcAuthorizationPolicy
    {
        // A second call adds another descriptor, and resolving one policy returns the last
        // registered.
        _services.AddSingleton<IIpcAuthorizationPolicy, TPolicy>();
        return this;
    }
}
