using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using Quaberia.Insights.Connectors.Sage50UK;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service;
using Quaberia.Insights.Gateway.Service.Config;
using Quaberia.Insights.Gateway.Service.Enrolment;
using Quaberia.Insights.Gateway.Service.Ipc;
using Quaberia.Insights.Gateway.Service.Logging;
using Quaberia.Insights.Gateway.Service.Projections;
using Quaberia.Insights.Gateway.Service.Transport;
using Quaberia.Insights.Gateway.Service.Update;
using Quaberia.Insights.Gateway.Service.Worker;
using Quaberia.Ipc.Server;
using Quaberia.Update;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});

builder.Services.AddWindowsService(options => options.ServiceName = "QuaberiaInsightsGateway");
var isService = WindowsServiceHelpers.IsWindowsService();

var gateway = new GatewayOptions();
builder.Configuration.GetSection(GatewayOptions.Section).Bind(gateway);
// Checks the raw key rather than the bound value, because binding leaves the option default in
// place when the key is absent.
if (string.IsNullOrWhiteSpace(builder.Configuration["Gateway:DataDirectory"]))
{
    // As a service the option default applies; running attached keeps data beside the executable.
    gateway.DataDirectory = isService
        ? new GatewayOptions().DataDirectory
        : Path.Combine(AppContext.BaseDirectory, "data");
}
var dataDirectory = gateway.DataDirectory;
// As a service the configured key scope applies.
// Running attached always joins the interactive user, whatever the configuration says.
var useCurrentUserScope = !isService || gateway.UseCurrentUserKeyScope;

if (Enum.TryParse<LogLevel>(
        builder.Configuration["Logging:LogLevel:Default"], ignoreCase: true, out var configuredLevel))
{
    // Filters below read this at log time, so the configured default level also gates Quaberia
    // categories.
    GatewayLogLevel.Min = configuredLevel;
}

// Rolling files under the data directory, 14 days retained.
builder.Logging.AddProvider(new FileLoggerProvider(
    Path.Combine(dataDirectory, "logs"), "service", LogLevel.Trace, 14));
builder.Logging.AddFilter("Quaberia.Insights", level => level >= GatewayLogLevel.Min);

// SignalR logs connection/reconnect/handshake lifecycle at Information, which is noise,
// so its client and connection categories only pass from the transport level up.
builder.Logging.AddFilter("Microsoft.AspNetCore.SignalR.Client", level => level >= GatewayLogLevel.Transport);
builder.Logging.AddFilter("Microsoft.AspNetCore.Http.Connections.Client", level => level >= GatewayLogLevel.Transport);
// Every outbound request logs at Information; only the transport level and above pass.
builder.Logging.AddFilter("System.Net.Http.HttpClient", level => level >= GatewayLogLevel.Transport);

builder.Services.AddHttpClient("quaberia-gateway-cloud");
builder.Services.AddSingleton(TimeProvider.System);

// Forwards to the concrete ProjectionStore singleton so the interface and class share one
// instance.
builder.Services.AddSingleton<IProjectionStore>(sp => sp.GetRequiredService<ProjectionStore>());
builder.Services.AddSingleton<IConnectionStore, SnapshotConnectionStore>();
builder.Services.AddSingleton(new DeviceIdentityStore(dataDirectory, useCurrentUserScope));
builder.Services.AddSingleton(new ConnectionSettingsFiles(dataDirectory, useCurrentUserScope));
var syncSettings = new SyncSettingsStore(dataDirectory, gateway.SyncIntervalSeconds);
builder.Services.AddSingleton(syncSettings);
builder.Services.AddSingleton(new ProjectionStore(dataDirectory, syncSettings));
builder.Services.AddSingleton<DeviceTokenClient>();

// The Sage 50 UK connector is wired directly.
builder.Services.AddSingleton<IConnectorPlugin>(sp => new Sage50UkPlugin(
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<IConnectionStore>(),
    sp.GetRequiredService<IProjectionStore>()));
builder.Services.AddSingleton<PluginRegistry>();
builder.Services.AddSingleton<SyncScheduler>();
builder.Services.AddSingleton<GatewayState>();
builder.Services.AddSingleton<IConfigSource, CloudConfigClient>();
builder.Services.AddSingleton<GatewayCloudClient>();
builder.Services.AddSingleton<IDesktopTransport, SignalRDesktopTransport>();
builder.Services.AddSingleton<LogShipper>();
// Resolving the registered singleton makes the hosted service the same instance used as a logger
// provider.
builder.Services.AddHostedService(sp => sp.GetRequiredService<LogShipper>());

builder.Services.AddHostedService<GatewayWorker>();

// Updates are configured before the host builds; the coordinator needs the built host,
// so it is resolved after Build() and wired onto the installer's pre-install hook.
var updatesEnabled = isService && !string.IsNullOrWhiteSpace(gateway.UpdateUrl);
UpdateCoordinator? updateCoordinator = null;

// The feed needs a valid absolute Uri even when updates are off, so a placeholder is used and
// Disabled() keeps it unused.
builder.Services.AddSingleton<UpdateCoordinator>();
builder.Services.AddQuaberiaUpdates(o => o
    .WithFeed(new Uri(updatesEnabled ? gateway.UpdateUrl : "https://updates.disabled.invalid/"))
    .WithProduct("Insights Gateway")
    .WithDownloadDirectory(Path.Combine(dataDirectory, "updates"))
    .AskBeforeInstall((info, ct) => updateCoordinator!.AskAsync(info, ct))
    .Disabled(!updatesEnabled));
builder.Services.AddQuaberiaIpcServer(o => o
    .WithPipeName(GatewayIpc.PipeName)
    .WithProtocolVersion(GatewayIpc.ProtocolVersion)
    .WithMaxConcurrentConnections(4)
    .AllowAllLocalUsers())
    .AddEndpoint<IGatewayAdmin, GatewayAdminEndpoint>()
    .AddAuthorization<GatewayAdminAuthorizationPolicy>();

var host = builder.Build();

// The shipper is a hosted singleton resolved from the built container, so it can only be added as
// a logger provider after Build().
host.Services.GetRequiredService<ILoggerFactory>()
    .AddProvider(host.Services.GetRequiredService<LogShipper>());

// Must happen before RunAsync so the pre-install hook never sees a null coordinator.
updateCoordinator = host.Services.GetRequiredService<UpdateCoordinator>();
host.Services.GetRequiredService<UpdateMonitor>().InstallStarting += updateCoordinator.NotifyInstalling;

await host.RunAsync();
