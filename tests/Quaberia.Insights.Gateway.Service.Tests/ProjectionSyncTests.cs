/*
 * Syncs one connection into the gateway's projection store once per test class and checks what was
 * stored and reported. The class fixture, SyncedGateway, builds the container and initializes the
 * store. It then applies a config snapshot holding the single connection and triggers one sync
 * while the scheduler is paused, so every test starts from the same synced data. The tests read
 * sync states and rows, compare projection and live plans for the same query, and read status
 * through GatewayAdminEndpoint. Tests that enrol or record errors unenrol or re-sync before
 * ending. QueryPlannerTests uses no fixture and calls QueryPlanner directly.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Quaberia.Insights.Connectors.Sage50UK;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Config;
using Quaberia.Insights.Gateway.Service.Enrolment;
using Quaberia.Insights.Gateway.Service.Ipc;
using Quaberia.Insights.Gateway.Service.Planner;
using Quaberia.Insights.Gateway.Service.Projections;

namespace Quaberia.Insights.Gateway.Service.Tests;

/// <summary>
/// One Sage 50 connection (the MariaDB stand-in of stubs/sage50) applied from a config snapshot
/// and synced once into the SQLite store.
/// </summary>
public sealed class SyncedGateway : IAsyncLifetime
{
    /// <summary>
    /// The id given to the snapshot's single connection, read by every test in the class.
    /// </summary>
    public const string ConnectionId = "conn-sage";

    public ServiceProvider Services { get; } = Gateway.Build(Gateway.NewDataDirectory());

    public async Task InitializeAsync()
    {
        // The settings stubs/sage50/setup.sh sets up.
        const string settings = """{"version":30,"dataPath":"/var/lib/sage50/ACCDATA","username":"manager","password":"sage50"}""";
        var scheduler = Services.GetRequiredService<SyncScheduler>();
        // Paused keeps the scheduled loop out of the way; an explicit trigger still runs.
        scheduler.Paused = true;
        // Initialized before the snapshot is applied and before the sync writes anything.
        await Services.GetRequiredService<ProjectionStore>().InitializeAsync(default);
        // Applying the snapshot creates the connection that FindConnection returns in the tests
        // below.
        await Services.GetRequiredService<GatewayState>().ApplyAsync(new GatewayConfigSnapshot(1,
            [new GatewayConnectionConfig(ConnectionId, "company-1", "sage50uk", "Sage test company", settings)],
            new GatewayPolicies(1, 16), []), default);
        // One explicit sync runs to completion before the scheduler is unpaused.
        await scheduler.TriggerSyncAsync(default);
        scheduler.Paused = false;
    }

    public async Task DisposeAsync()
    {
        await Services.GetRequiredService<SyncScheduler>().DisposeAsync();
        await Services.DisposeAsync();
    }
}

public sealed class ProjectionSyncTests(SyncedGateway gateway) : IClassFixture<SyncedGateway>
{
    [Fact]
    public async Task Sync_run_records_every_family_without_error()
    {
        var store = gateway.Services.GetRequiredService<ProjectionStore>();
        var states = await store.GetSyncStatesAsync(SyncedGateway.ConnectionId, default);

        // The recorded families must be exactly those the plugin defines; both sides are sorted so
        // order does not matter.
        Assert.Equal(Sage50UkPlugin.Definition.ProjectionFamilies.Order(), states.Select(s => s.Family).Order());
        // Each family needs a sync time and no error; the message names the failing family and its
        // error.
        Assert.All(states, s => Assert.True(s.LastSyncUtc is not null && s.LastError is null, $"{s.Family}: {s.LastError}"));
        Assert.NotEmpty(await store.GetPartiesAsync(SyncedGateway.ConnectionId, default));
        // Documents are asked for under the kind receivable.
        Assert.NotEmpty(await store.GetDocumentsAsync(SyncedGateway.ConnectionId, "receivable", default));
    }

    /// <summary>
    /// Each query must serialize to the same data whether answered from the projection or read live
    /// with the same arguments and limits.
    /// </summary>
    [Theory]
    [InlineData("parties_list_parties")]
    [InlineData("catalog_list_products")]
    [InlineData("inventory_list_stock_levels")]
    [InlineData("receivables_list_invoices")]
    [InlineData("sales_orders_list_orders")]
    [InlineData("procurement_list_purchase_orders")]
    public async Task Projection_plan_answers_as_the_live_read_does(string queryId)
    {
        var plugin = gateway.Services.GetRequiredService<GatewayState>().FindConnection(SyncedGateway.ConnectionId)!.Plugin;
        // Every query runs with an empty arguments object.
        using var args = JsonDocument.Parse("{}");

        async Task<string> Run(ExecutionPlan plan) => JsonSerializer.Serialize((await plugin.ExecuteAsync(
            new PluginQueryRequest(SyncedGateway.ConnectionId, queryId, args.RootElement, plan, 500, 1_000_000), default)).Data);

        var projected = await Run(ExecutionPlan.Projection);
        Assert.Equal(await Run(ExecutionPlan.Live), projected);
    }

    [Fact]
    public async Task Status_call_reports_enrolment_and_the_synced_connection()
    {
        var identity = gateway.Services.GetRequiredService<DeviceIdentityStore>();
        using var endpoint = gateway.Services.GetRequiredService<GatewayAdminEndpoint>();

        // Read before any enrolment is saved: expected to show not enrolled and Offline.
        var before = await endpoint.GetStatusAsync();
        // The thumbprint is this store's own key, so the saved enrolment belongs to this device.
        identity.SaveEnrolment(new EnrolmentInfo("gw-1", "tenant-1", "http://localhost:5080/hub",
            "http://localhost:5080/api/gateways/token", "http://localhost:5080/api/gateways/config", identity.GetKeyThumbprint()));
        var after = await endpoint.GetStatusAsync();

        Assert.False(before.Enrolled);
        Assert.Equal("Offline", before.CloudState);
        Assert.Equal(AppInfo.Version, after.AppVersion);
        Assert.True(after.Enrolled);
        // CloudUrl is the origin shared by the enrolment URLs, without their paths.
        Assert.Equal(("gw-1", "http://localhost:5080", "Disconnected"), (after.GatewayId, after.CloudUrl, after.CloudState));
        var row = Assert.Single(after.Connections);
        Assert.Equal((SyncedGateway.ConnectionId, "Healthy"), (row.ConnectionId, row.Health));
        Assert.NotNull(row.LastSyncUtc);
        // Removes the enrolment again so other tests on the shared fixture see the gateway
        // unenrolled.
        identity.Unenrol();
    }

    [Fact]
    public async Task Status_call_gives_no_health_while_a_family_has_an_error()
    {
        using var endpoint = gateway.Services.GetRequiredService<GatewayAdminEndpoint>();
        // An error recorded on one family, parties, is enough to leave the connection's Health
        // null.
        await gateway.Services.GetRequiredService<ProjectionStore>().RecordSyncErrorAsync(
            SyncedGateway.ConnectionId, "parties", "Access denied", DateTime.UtcNow, default);

        var failed = Assert.Single((await endpoint.GetStatusAsync()).Connections);
        // A fresh sync clears the recorded error, so Health returns to Healthy.
        await gateway.Services.GetRequiredService<SyncScheduler>().TriggerSyncAsync(default);
        var recovered = Assert.Single((await endpoint.GetStatusAsync()).Connections);

        Assert.Null(failed.Health);
        Assert.Equal("Healthy", recovered.Health);
    }
}

public sealed class QueryPlannerTests
{
    // No permitted path: live is required while the connector is down, or only a projection that
    // has never synced may answer.
    [Theory]
    [InlineData("RequireLive", false)]
    [InlineData("ProjectionOnly", true)]
    public void A_policy_with_no_available_path_is_refused(string executionPolicy, bool liveAvailable)
    {
        var policy = new GatewayQueryPolicy("parties_list_parties", executionPolicy, 900, true, 100, 100_000);
        // Passing null as the sync record is the never-synced projection the comment above
        // describes.
        var refused = Assert.Throws<PluginQueryException>(() => QueryPlanner.Plan(policy, null, liveAvailable, DateTime.UtcNow));
        Assert.Equal("connector_unavailable", refused.Code);
    }
}
