using System.Threading.Channels;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Insights.Gateway.Service.Transport;

/// <summary>
/// The gateway's channel to the cloud: tool queries and config-changed notices come in, heartbeats
/// and responses go out. Requests survives Stop and Restart, so the worker reads one stream for
/// the service's lifetime.
/// </summary>
public interface IDesktopTransport
{
    /// <summary>Raised with the new config version when the cloud says the snapshot changed.</summary>
    event Action<int> ConfigChanged;

    ChannelReader<GatewayRequestEnvelope> Requests { get; }

    /// <summary>The channel's state as the admin status shows it (e.g. Connected, Connecting, Disconnected).</summary>
    string ConnectionState { get; }

    /// <summary>Starts connecting; does not throw while the cloud is away, but keeps retrying.</summary>
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    /// <summary>Stops, then starts again with the current enrolment.</summary>
    Task RestartAsync(CancellationToken cancellationToken);

    /// <summary>Sends a heartbeat; true when the cloud says the gateway is paused.</summary>
    Task<bool> SendHeartbeatAsync(GatewayHeartbeat heartbeat, CancellationToken cancellationToken);

    Task SendResponseAsync(GatewayResponseEnvelope response, CancellationToken cancellationToken);
}
