/*
 * Checks the IPC registrations when the host starts and throws IpcConfigurationException if no
 * endpoint registration is present or no IIpcAuthorizationPolicy resolves. Otherwise it logs the
 * pipe settings and allowed clients, and warns when the spike ACL is on.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Quaberia.Ipc.Server;

/// <summary>
/// Starts before the listener and refuses a server that would open its pipe with nothing to offer
/// or nothing to authorize calls, then logs who may connect.
/// </summary>
internal sealed class IpcConfigurationValidator(
    IpcServerOptions options,
    IEnumerable<IpcEndpointRegistration> endpoints,
    IServiceProvider services,
    ILogger<IpcConfigurationValidator> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!endpoints.Any())
        {
            // The method is not async, so this throws straight out of StartAsync and the host
            // fails to start.
            throw new IpcConfigurationException(
                "No IPC endpoints registered. Chain AddEndpoint<TContract, TImpl>() after AddQuaberiaIpcServer(...).");
        }

        // GetService returns null for an unregistered policy, which leads to this message instead
        // of a resolution error.
        if (services.GetService<IIpcAuthorizationPolicy>() is null)
        {
            throw new IpcConfigurationException(
                "No IPC authorization policy registered. Chain AddAuthorization<TPolicy>() after " +
                "AddQuaberiaIpcServer(...); the listener runs it on every call.");
        }

        logger.LogInformation(
            "IPC server on pipe {PipeName}, protocol v{Version}, up to {Max} connections; clients: {Clients}.",
            options.PipeName,
            options.ProtocolVersion,
            options.MaxConcurrentConnections,
            options.AllowsAllLocalUsers ? "all local users" : string.Join(", ", options.AllowedClientDescriptions));
        // This only warns; startup still succeeds with this ACL.
        if (options.UsingSpikeAcl)
        {
            logger.LogWarning("IPC pipe ACL admits INTERACTIVE users (spike setting). Never ship this configuration.");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
