/*
 * Implements the gateway's local JSON-RPC admin methods: enrolment, status, connector and
 * connection management, sync intervals, and relaying update prompts and answers. Bad input is
 * rejected with a LocalRpcException carrying the JSON-RPC InvalidParams code. Other failures are
 * either returned as result objects or rethrown. The constructor registers the instance with the
 * update coordinator, and Dispose drops that registration. Methods that touch both cloud and local
 * state do the cloud step first, then write local files, then refresh in-memory connection state.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Config;
using Quaberia.Insights.Gateway.Service.Enrolment;
using Quaberia.Insights.Gateway.Service.Projections;
using Quaberia.Insights.Gateway.Service.Transport;
using Quaberia.Insights.Gateway.Service.Update;
using Quaberia.Ipc;
using Quaberia.Update;

namespace Quaberia.Insights.Gateway.Service.Ipc;

/// <summary>The gateway's local control surface for Desktop.</summary>
internal sealed class GatewayAdminEndpoint : IGatewayAdmin, IIpcEndpoint, IUpdateListener, IDisposable
{
    private readonly DeviceIdentityStore identity;
    private readonly DeviceTokenClient tokens;
    private readonly IDesktopTransport transport;
    private readonly GatewayState state;
    private readonly SyncScheduler scheduler;
    private readonly ProjectionStore store;
    private readonly ConnectionSettingsFiles settingsFiles;
    private readonly SyncSettingsStore syncSettings;
    private readonly PluginRegistry plugins;
    private readonly GatewayCloudClient cloud;
    private readonly UpdateCoordinator updates;
    private readonly UpdateMonitor monitor;
    private readonly ILogger<GatewayAdminEndpoint> logger;
    /// <summary>
    /// Handle returned by updates.Register in the constructor, held only so Dispose can end the
    /// registration.
    /// </summary>
    private readonly IDisposable updateRegistration;

    public GatewayAdminEndpoint(
    DeviceIdentityStore identity,
    DeviceTokenClient tokens,
    IDesktopTransport transport,
    GatewayState state,
    SyncScheduler scheduler,
    ProjectionStore store,
    ConnectionSettingsFiles settingsFiles,
    SyncSettingsStore syncSettings,
    PluginRegistry plugins,
    GatewayCloudClient cloud,
    UpdateCoordinator updates,
    UpdateMonitor monitor,
    ILogger<GatewayAdminEndpoint> logger)
    {
        this.identity = identity;
        this.tokens = tokens;
        this.transport = transport;
        this.state = state;
        this.scheduler = scheduler;
        this.store = store;
        this.settingsFiles = settingsFiles;
        this.syncSettings = syncSettings;
        this.plugins = plugins;
        this.cloud = cloud;
        this.updates = updates;
        this.monitor = monitor;
        this.logger = logger;
        // Registration happens during construction, so update events can arrive before any RPC
        // method has been called.
        updateRegistration = updates.Register(this);
    }

    /// <inheritdoc />
    public event EventHandler<UpdateAvailableEvent>? UpdateAvailable;
    /// <inheritdoc />
    public event EventHandler<UpdateInstallingEvent>? UpdateInstalling;
    /// <summary>
    /// These are explicit interface members, so the coordinator can raise the public events without
    /// widening the RPC surface. With no subscriber the event is simply dropped.
    /// </summary>
    void IUpdateListener.RaiseUpdateAvailable(UpdateAvailableEvent e) => UpdateAvailable?.Invoke(this, e);
    void IUpdateListener.RaiseUpdateInstalling(UpdateInstallingEvent e) => UpdateInstalling?.Invoke(this, e);

    /// <inheritdoc />
    public void Dispose() => updateRegistration.Dispose();

    /// <summary>
    /// Tagging errors with InvalidParams lets the caller tell malformed requests apart from
    /// LocalRpcExceptions thrown for operational failures, which carry no such code.
    /// </summary>
    private static LocalRpcException Invalid(string message) => new(message) { ErrorCode = (int)JsonRpcErrorCode.InvalidParams };

    /// <inheritdoc />
    public Task RespondToUpdateAsync(UpdateResponsePayload payload, CancellationToken cancellationToken = default)
    {
        // Version.TryParse needs at least major.minor. For example, "2.1" passes, while "2" and
        // "latest" are rejected before the coordinator sees them.
        if (string.IsNullOrWhiteSpace(payload.Version) || !Version.TryParse(payload.Version, out _))
        {
            throw Invalid("RespondToUpdate requires a valid version.");
        }
        // A false return means the coordinator had nothing pending for this version. That is only
        // logged, so a late or duplicate answer still completes successfully for the caller.
        if (!updates.Respond(payload.Version, payload.Install))
        {
            logger.LogInformation("Ignored update answer for {Version}: nothing pending.", payload.Version);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var update = await monitor.CheckNowAsync(null, cancellationToken);
            // A null update means no newer version was found, and the result then carries a null
            // version string.
            return new UpdateCheckResult(update?.Version.ToString());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation pass through untouched. Any other failure is logged
            // with its stack, then rethrown carrying only its message, so the RPC caller receives
            // a plain LocalRpcException.
            logger.LogWarning(ex, "Manual update check failed.");
            throw new LocalRpcException(ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<GatewayStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // A null enrolment means the gateway is not enrolled. It decides Enrolled, GatewayId,
        // CloudState and CloudUrl below.
        var enrolment = identity.LoadEnrolment();

        var connections = new List<GatewayConnectionRow>();
        foreach (var active in state.Connections)
        {
            // A connection with no sync states has never synced, so both its last sync time and
            // health are null; health is also null while any family has an error.
            var states = await store.GetSyncStatesAsync(active.Config.ConnectionId, cancellationToken);
            // Last sync is the latest time across all of a connection's sync states. For example,
            // states at 10:00 and 10:05 give 10:05.
            connections.Add(new GatewayConnectionRow(
                active.Config.ConnectionId, active.Config.DisplayName, active.Config.ConnectorType,
                states.Count == 0 ? null : states.Max(s => s.LastSyncUtc),
                ProjectionStore.Health(states)));
        }

        // CloudState checks in order: not enrolled gives "Offline" whatever the transport reports;
        // enrolled but paused gives "Suspended"; otherwise it is the transport's own state string.
        return new GatewayStatus(
            Enrolled: enrolment is not null,
            GatewayId: enrolment?.GatewayId,
            CloudState: enrolment is null ? "Offline" : scheduler.Paused ? "Suspended" : transport.ConnectionState,
            AppVersion: AppInfo.Version,
            Connections: [.. connections],
            CloudUrl: CloudOrigin(enrolment?.TokenUrl));
    }

    /// <summary>Origin (scheme://host:port) of an absolute URI, or null.</summary>
    internal static string? CloudOrigin(string? tokenUrl) =>
        Uri.TryCreate(tokenUrl, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : null;

    /// <inheritdoc />
    public Task<BeginEnrolmentResult> BeginEnrolmentAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new BeginEnrolmentResult(identity.GetPublicKeyJwk(), Environment.MachineName, AppInfo.Version));

    /// <inheritdoc />
    public async Task CompleteEnrolmentAsync(EnrolmentDetails details, CancellationToken cancellationToken = default)
    {
        // All five cloud-supplied fields must be present. The key thumbprint is never taken from
        // the payload.
        if (string.IsNullOrWhiteSpace(details.GatewayId) ||
            string.IsNullOrWhiteSpace(details.TenantId) ||
            string.IsNullOrWhiteSpace(details.HubUrl) ||
            string.IsNullOrWhiteSpace(details.TokenUrl) ||
            string.IsNullOrWhiteSpace(details.ConfigUrl))
        {
            throw Invalid("CompleteEnrolment payload is missing required fields.");
        }

        // The thumbprint is computed from the local key at save time, recording which key this
        // enrolment was registered with.
        identity.SaveEnrolment(new EnrolmentInfo(
            details.GatewayId,
            details.TenantId,
            details.HubUrl,
            details.TokenUrl,
            details.ConfigUrl,
            identity.GetKeyThumbprint()));
        // Tokens are invalidated after the save, so any token requested afterwards is obtained
        // under the newly saved coordinates.
        tokens.Invalidate();

        // Connect with the new identity immediately; the service need not be restarted.
        await transport.RestartAsync(cancellationToken);
        logger.LogInformation("Enrolment completed for gateway {GatewayId}.", details.GatewayId);
    }

    /// <inheritdoc />
    public async Task TriggerSyncAsync(CancellationToken cancellationToken = default)
    {
        // This check runs before the scheduler is asked, so a paused gateway gives the caller a
        // descriptive error instead of a silent no-op.
        if (scheduler.Paused)
        {
            throw new LocalRpcException("Sync is paused: this Quaberia Insights account is disabled.");
        }

        await scheduler.TriggerSyncAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task UnenrolAsync(CancellationToken cancellationToken = default)
    {
        // The transport stops first so the control channel cannot act while state is torn down. If
        // any step throws, the steps after it do not run.
        await transport.StopAsync(cancellationToken);
        await state.ClearAsync();
        settingsFiles.DeleteAll();
        await store.ClearConfigSnapshotAsync(cancellationToken);
        // Enrolment is removed only after connections, settings files and the config snapshot are
        // cleared.
        identity.Unenrol();
        tokens.Invalidate();
        logger.LogInformation("Gateway unenrolled.");
    }

    /// <inheritdoc />
    public async Task<SetConnectionSettingsResult> SetConnectionSettingsAsync(SetConnectionSettingsPayload payload, CancellationToken cancellationToken = default)
    {
        // ConnectorType is optional here. It is used only when the connection is not currently
        // active.
        if (string.IsNullOrWhiteSpace(payload.ConnectionId) || string.IsNullOrWhiteSpace(payload.SettingsJson))
        {
            throw Invalid("SetConnectionSettings requires connectionId and settingsJson.");
        }

        // Prefer the active connection's plugin; fall back to the connector type.
        var connectorPlugin = state.FindConnection(payload.ConnectionId)?.Plugin
            ?? (payload.ConnectorType is null ? null : plugins.Find(payload.ConnectorType))
            ?? throw Invalid($"Unknown connection '{payload.ConnectionId}'.");
        // Plugins that do not implement IGatewayConnectorPlugin are rejected with InvalidParams
        // before any test runs.
        var plugin = GatewayPlugin(connectorPlugin);

        // Settings are tested before anything is written. A failed test comes back as an
        // unsuccessful result rather than an exception, and nothing is saved.
        var health = await plugin.TestSettingsAsync(payload.SettingsJson, cancellationToken);
        if (!health.Healthy)
        {
            return new SetConnectionSettingsResult(false, health.Detail ?? "The connection test failed.");
        }

        // The file is saved before the connection is recreated, so the recreated connection runs
        // with the new settings.
        settingsFiles.Save(payload.ConnectionId, payload.SettingsJson);
        await state.RecreateConnectionAsync(payload.ConnectionId, cancellationToken);
        return new SetConnectionSettingsResult(true, health.Detail ?? "Settings saved.");
    }

    /// <inheritdoc />
    public Task<ConnectorInfo[]> ListConnectorsAsync(CancellationToken cancellationToken = default)
    {
        // Produces one row per registered plugin, in the order the registry lists them.
        return Task.FromResult(plugins.All
            .Select(p => new ConnectorInfo(p.Manifest.ConnectorType, p.Manifest.DisplayName, p.Manifest.ConnectorVersion))
            .ToArray());
    }

    /// <inheritdoc />
    public async Task<CloudConnectionRow[]> ListCloudConnectionsAsync(CancellationToken cancellationToken = default)
    {
        var rows = await cloud.ListConnectionsAsync(cancellationToken);
        // Copies the cloud rows into an array for the RPC response.
        return [.. rows];
    }

    /// <inheritdoc />
    public async Task<CompanyRow[]> ListCompaniesAsync(CancellationToken cancellationToken = default)
    {
        var rows = await cloud.ListCompaniesAsync(cancellationToken);
        // Copies the cloud rows into an array for the RPC response.
        return [.. rows];
    }

    /// <inheritdoc />
    public async Task<CreateConnectionResult> CreateConnectionAsync(CreateConnectionPayload payload, CancellationToken cancellationToken = default)
    {
        // An unknown connector type fails before any cloud call, so no cloud row is created.
        var connectorPlugin = plugins.Find(payload.ConnectorType)
            ?? throw Invalid($"Unknown connector type '{payload.ConnectorType}'.");
        var plugin = GatewayPlugin(connectorPlugin);

        var health = await plugin.TestSettingsAsync(payload.SettingsJson, cancellationToken);
        if (!health.Healthy)
        {
            return new CreateConnectionResult(false, health.Detail ?? "The connection test failed.");
        }

        // The cloud row comes first; the local settings file follows, then
        // the gateway picks the connection up.
        var (connectionId, name) =
            await cloud.CreateConnectionAsync(payload.ConnectorType, connectorPlugin.Manifest.DisplayName, payload.DisplayName,
                payload.CompanyId, payload.NewCompanyName, cancellationToken);
        // The settings file is keyed by the id the cloud assigned, not by anything in the payload.
        settingsFiles.Save(connectionId, payload.SettingsJson);
        // Recreating by the new id makes the gateway start the connection without waiting for a
        // config refresh.
        await state.RecreateConnectionAsync(connectionId, cancellationToken);
        return new CreateConnectionResult(true, health.Detail ?? "Connected.", connectionId, name);
    }

    /// <summary>
    /// A connector type that cannot accept locally entered settings is
    /// rejected explicitly.
    /// </summary>
    private static IGatewayConnectorPlugin GatewayPlugin(IConnectorPlugin connectorPlugin)
        => connectorPlugin as IGatewayConnectorPlugin
            ?? throw Invalid($"The '{connectorPlugin.Manifest.ConnectorType}' connector does not support locally-entered settings.");

    /// <inheritdoc />
    public async Task DeleteConnectionAsync(DeleteConnectionPayload payload, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(payload.ConnectionId))
        {
            throw Invalid("DeleteConnection requires connectionId.");
        }

        // Cloud row first: until it is gone the gateway config snapshot still
        // lists the connection and the control channel would recreate it.
        await cloud.DeleteConnectionAsync(payload.ConnectionId, cancellationToken);
        // Local cleanup runs only after the cloud delete returns. It removes the settings file and
        // any per-connection sync interval override.
        settingsFiles.Delete(payload.ConnectionId);
        syncSettings.RemoveConnection(payload.ConnectionId);
        logger.LogInformation("Deleted connection {ConnectionId}.", payload.ConnectionId);
    }

    /// <inheritdoc />
    public Task<GetSyncSettingsResult> GetSyncSettingsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new GetSyncSettingsResult(
            syncSettings.UserDefaultSeconds,
            syncSettings.ConnectionOverrides,
            syncSettings.EffectiveDefaultSeconds,
            syncSettings.InstalledDefaultSeconds));

    /// <inheritdoc />
    public Task SetSyncSettingsAsync(SetSyncSettingsPayload payload, CancellationToken cancellationToken = default)
    {
        // 1 minute .. 24 hours.
        static bool OutOfRange(int seconds) => seconds is < 60 or > 86400;

        // A null default is allowed and is logged as "(installed)". Bounds are inclusive: 59 and
        // 86401 are rejected, while 60 and 86400 are accepted.
        if (payload.DefaultSyncIntervalSeconds is { } seconds && OutOfRange(seconds))
        {
            throw Invalid("Sync interval must be between 60 and 86400 seconds.");
        }

        // Missing overrides become an empty dictionary, so Save and the log's override count never
        // see null.
        var overrides = payload.ConnectionOverrides ?? new Dictionary<string, int>();
        // Every override is checked before anything is saved, so one out-of-range entry rejects
        // the whole payload and leaves stored settings unchanged.
        foreach (var (connectionId, overrideSeconds) in overrides)
        {
            if (OutOfRange(overrideSeconds))
            {
                throw Invalid($"Sync interval for connection '{connectionId}' must be between 60 and 86400 seconds.");
            }
        }

        // Reached only when the default and every override are within range.
        syncSettings.Save(payload.DefaultSyncIntervalSeconds, overrides);
        logger.LogInformation(
            "Sync settings updated: default {DefaultSeconds}s, {OverrideCount} override(s).",
            payload.DefaultSyncIntervalSeconds?.ToString() ?? "(installed)", overrides.Count);
        return Task.CompletedTask;
    }
}
