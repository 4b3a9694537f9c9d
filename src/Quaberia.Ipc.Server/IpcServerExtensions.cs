using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Quaberia.Ipc.Server;

/// <summary>
/// Extension entry point; the options are built and validated eagerly, so a bad configuration
/// throws at registration rather than at first connection.
/// </summary>
public static class IpcServerServiceCollectionExtensions
{
    /// <summary>
    /// Registers IPC server infrastructure. Call once, then chain
    /// <c>AddEndpoint&lt;TContract, TImpl&gt;</c> for each contract the service offers.
    /// </summary>
    public static IIpcServerBuilder AddQuaberiaIpcServer(
        this IServiceCollection services,
        Action<IpcServerOptionsBuilder> configure)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        if (configure is null)
        {
            throw new ArgumentNullException(nameof(configure));
        }

        IpcServerOptionsBuilder builder = new();
        // The builder is consumed once here; later changes to it do not reach the registered
        // options.
        configure(builder);
        IpcServerOptions options = builder.Build();

        // A single options instance is shared by the listener, the validator and anything else
        // resolving it.
        services.AddSingleton(options);
        // Call context, proxy registry and proxies are scoped, so each scope gets its own
        // instances rather than sharing client state.
        services.AddScoped<IpcCallContext>();
        services.AddScoped<IpcClientProxyRegistry>();
        services.AddScoped(typeof(IIpcClientProxy<>), typeof(IpcClientProxy<>));

        // The validator is registered before the listener; hosted services start in registration
        // order, so validation runs before the pipe is opened.
        services.AddHostedService<IpcConfigurationValidator>();
        services.AddHostedService<IpcListener>();

        return new IpcServerBuilder(services);
    }
}

/// <summary>IPC server configuration, immutable after <see cref="IpcServerOptionsBuilder.Build"/>.</summary>
public sealed class IpcServerOptions
{
    /// <summary>
    /// Bare pipe name - the <c>\\.\pipe\</c> prefix is added by the transport. Every product and
    /// every install instance must use a distinct value: sharing one is the cross-product
    /// authorization hole.
    /// </summary>
    public required string PipeName { get; init; }

    /// <summary>Protocol version the client compares on connect.</summary>
    public required int ProtocolVersion { get; init; }

    /// <summary>
    /// Allowlist. The PIPE ACL admits these SIDs; every contract's authorization policy decides
    /// what each may do. Empty is rejected in <see cref="IpcServerOptionsBuilder.Build"/>.
    /// </summary>
    public required IReadOnlyList<SecurityIdentifier> AllowedClientSids { get; init; }

    /// <summary>Human-readable form of the allowlist, for startup logging.</summary>
    public required IReadOnlyList<string> AllowedClientDescriptions { get; init; }

    /// <summary>Optional customisation of the JSON serializer options.</summary>
    public Action<JsonSerializerOptions>? ConfigureJson { get; init; }

    /// <summary>Set by <see cref="IpcServerOptionsBuilder.AllowInteractiveUsersForLocalSpikeOnly"/>.</summary>
    public bool UsingSpikeAcl { get; init; }

    /// <summary>Set by <see cref="IpcServerOptionsBuilder.AllowAllLocalUsers"/>.</summary>
    public bool AllowsAllLocalUsers { get; init; }

    /// <summary>Maximum number of concurrent connections.</summary>
    public int MaxConcurrentConnections { get; init; } = 8;
}
