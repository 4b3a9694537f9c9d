/*
 * Builds a ServiceProvider of the gateway service's singletons for tests, each over the data
 * directory its caller passes, so tests given separate directories never share stored files. The
 * stores that persist state all get that directory. ProjectionStore is built with the same
 * SyncSettingsStore instance the container registers, and IProjectionStore resolves to that same
 * ProjectionStore. Updates are registered with Disabled(true), and GatewayAdminEndpoint is
 * transient, so each resolve yields a new endpoint.
 */
using Microsoft.Extensions.DependencyInjection;
using Quaberia.Insights.Connectors.Sage50UK;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Gateway.Service;
using Quaberia.Insights.Gateway.Service.Config;
using Quaberia.Insights.Gateway.Service.Enrolment;
using Quaberia.Insights.Gateway.Service.Ipc;
using Quaberia.Insights.Gateway.Service.Logging;
using Quaberia.Insights.Gateway.Service.Projections;
using Quaberia.Insights.Gateway.Service.Transport;
using Quaberia.Insights.Gateway.Service.Update;
using Quaberia.Update;

namespace Quaberia.Insights.Gateway.Service.Tests;

/// <summary>The service's singletons, registered as Program.cs registers them, over a fresh data directory.</summary>
internal static class Gateway
{
    public static string NewDataDirectory()
    {
        // A GUID in N format under one shared temp folder keeps parallel tests apart; the
        // directories are not deleted here.
        var directory = Path.Combine(Path.GetTempPath(), "quaberia-gateway-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static ServiceProvider Build(string dataDirectory)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // Also registers IHttpClientFactory, which CloudTests resolves to build its
        // CloudConfigClient.
        services.AddHttpClient("quaberia-gateway-cloud");
        services.AddSingleton(TimeProvider.System);
        // Forwards the interface to the concrete singleton, so the plugin and direct users of
        // ProjectionStore share one store rather than two.
        services.AddSingleton<IProjectionStore>(sp => sp.GetRequiredService<ProjectionStore>());
        services.AddSingleton<IConnectionStore, SnapshotConnectionStore>();
        services.AddSingleton(new DeviceIdentityStore(dataDirectory, true));
        services.AddSingleton(new ConnectionSettingsFiles(dataDirectory, true));
        // Created outside the container because ProjectionStore's constructor needs this same
        // instance; LocalStoreTests shows 300 is the interval in seconds used when nothing is
        // saved.
        var syncSettings = new SyncSettingsStore(dataDirectory, 300);
        services.AddSingleton(syncSettings);
        services.AddSingleton(new ProjectionStore(dataDirectory, syncSettings));
        services.AddSingleton<DeviceTokenClient>();
        services.AddSingleton<IConnectorPlugin>(sp => new Sage50UkPlugin(
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<IConnectionStore>(),
            sp.GetRequiredService<IProjectionStore>()));
        services.AddSingleton<PluginRegistry>();
        services.AddSingleton<SyncScheduler>();
        services.AddSingleton<GatewayState>();
        services.AddSingleton<GatewayCloudClient>();
        services.AddSingleton<IDesktopTransport, SignalRDesktopTransport>();
        services.AddSingleton<UpdateCoordinator>();
        // The feed host lies under the reserved .invalid top-level domain, which never resolves,
        // and the options also set Disabled(true).
        services.AddQuaberiaUpdates(o => o
            .WithFeed(new Uri("https://updates.disabled.invalid/"))
            .WithProduct("Insights Gateway")
            .WithDownloadDirectory(Path.Combine(dataDirectory, "updates"))
            .Disabled(true));
        // Transient, so tests can dispose each endpoint they resolve and get distinct endpoints
        // from separate resolves.
        services.AddTransient<GatewayAdminEndpoint>();
        return services.BuildServiceProvider();
    }
}
