// Stand-in for the Quaberia Insights cloud's SignalR control hub, the other end of the gateway's
// SignalRDesktopTransport (the service's Transport folder). The cloud sends ExecuteQuery(GatewayRequestEnvelope)
// and ConfigChanged(int), on each change and to a gateway as it connects; the gateway calls
// Heartbeat (answered with "paused") and SubmitResponse. The method names are the ones
// GatewayHubMethods names on the gateway's side.
using Microsoft.AspNetCore.SignalR;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Cloud.Stub;

public sealed class GatewayHub(CloudState state) : Hub
{
    public const string Path = "/hubs/gateway";
    public const string ExecuteQuery = "ExecuteQuery";
    public const string ConfigChanged = "ConfigChanged";
    public const string TenantGroup = "tenant";

    /// <summary>The gateway the connection's bearer token was issued to (checked before the hub is
    ///   reached, see CloudApp).</summary>
    private string GatewayId => (string)Context.GetHttpContext()!.Items[CloudApp.GatewayItem]!;

    public static string GroupOf(string gatewayId) => "gateway:" + gatewayId;

    public override async Task OnConnectedAsync()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, GroupOf(GatewayId));
        await Groups.AddToGroupAsync(Context.ConnectionId, TenantGroup);
        Console.WriteLine($"[hub] gateway {GatewayId} connected");
        // A gateway that was away catches up: it fetches the snapshot unless it holds this version.
        await Clients.Caller.SendAsync(ConfigChanged, state.Snapshot().Version);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        Console.WriteLine($"[hub] gateway {GatewayId} disconnected{(exception is null ? "" : ": " + exception.Message)}");
        return Task.CompletedTask;
    }

    /// <summary>Records the connections' states; true tells the gateway its account is paused.</summary>
    public bool Heartbeat(GatewayHeartbeat heartbeat)
    {
        foreach (var connection in heartbeat.Connections)
        {
            state.Statuses[connection.ConnectionId] = connection;
        }
        Console.WriteLine($"[heartbeat] gateway {GatewayId} v{heartbeat.AppVersion}, plugins [{string.Join(", ", heartbeat.Plugins.Select(p => p.ConnectorType + " " + p.ConnectorVersion))}], connections [{string.Join(", ", heartbeat.Connections.Select(c => $"{c.ConnectionId} {c.Status} last sync {c.LastSyncUtc:u} health {c.ProjectionHealth ?? "-"}"))}]");
        return state.Seed.Tenant.Disabled;
    }

    public void SubmitResponse(GatewayResponseEnvelope response)
    {
        if (!state.Pending.TryRemove(response.RequestId, out var pending) || !pending.TrySetResult(response))
        {
            Console.WriteLine($"[response] {response.RequestId} from gateway {GatewayId} answers no pending query");
        }
    }
}
