using System.Net;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Enrolment;

namespace Quaberia.Insights.Gateway.Service.Transport;

/// <summary>The method names of the cloud's gateway hub, both directions.</summary>
public static class GatewayHubMethods
{
    /// <summary>Cloud to gateway: one tool query, a <see cref="GatewayRequestEnvelope"/>.</summary>
    public const string ExecuteQuery = "ExecuteQuery";

    /// <summary>Cloud to gateway: the config snapshot changed; carries its new version.</summary>
    public const string ConfigChanged = "ConfigChanged";

    /// <summary>Gateway to cloud: a <see cref="GatewayHeartbeat"/>, answered true while the gateway is paused.</summary>
    public const string Heartbeat = "Heartbeat";

    /// <summary>Gateway to cloud: the <see cref="GatewayResponseEnvelope"/> answering a query.</summary>
    public const string SubmitResponse = "SubmitResponse";
}

/// <summary>
/// The gateway's side of the cloud's SignalR hub, dialled at the enrolment's HubUrl with a device
/// access token. While the cloud is away it keeps retrying in the background, so starting never
/// waits for the cloud; the request channel is one for the transport's lifetime.
/// </summary>
public sealed class SignalRDesktopTransport(
    DeviceIdentityStore identity,
    DeviceTokenClient tokens,
    ILogger<SignalRDesktopTransport> logger) : IDesktopTransport, IAsyncDisposable
{
    private readonly Channel<GatewayRequestEnvelope> _requests = Channel.CreateUnbounded<GatewayRequestEnvelope>();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HubConnection? _connection;
    private CancellationTokenSource? _running;

    public event Action<int>? ConfigChanged;

    public ChannelReader<GatewayRequestEnvelope> Requests => _requests.Reader;

    public string ConnectionState => _connection?.State switch
    {
        HubConnectionState.Connected => "Connected",
        HubConnectionState.Connecting or HubConnectionState.Reconnecting => "Connecting",
        // Between two attempts the hub connection reads Disconnected while the transport still dials.
        _ => _running is null ? "Disconnected" : "Connecting",
    };

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_connection is not null)
            {
                return;
            }
            if (identity.LoadEnrolment() is not { } enrolment)
            {
                logger.LogInformation("Not enrolled; the cloud channel stays closed.");
                return;
            }

            var retry = new RetryPolicy(tokens);
            var connection = new HubConnectionBuilder()
                .WithUrl(enrolment.HubUrl, o => o.AccessTokenProvider = async () => await tokens.GetAccessTokenAsync(CancellationToken.None))
                .WithAutomaticReconnect(retry)
                .Build();
            connection.On<GatewayRequestEnvelope>(GatewayHubMethods.ExecuteQuery, request => _requests.Writer.TryWrite(request));
            connection.On<int>(GatewayHubMethods.ConfigChanged, version => ConfigChanged?.Invoke(version));

            var running = new CancellationTokenSource();
            connection.Reconnecting += error =>
            {
                logger.LogWarning("Lost the cloud hub ({Reason}); reconnecting.", error?.Message);
                return Task.CompletedTask;
            };
            connection.Reconnected += _ =>
            {
                logger.LogInformation("Reconnected to the cloud hub.");
                return Task.CompletedTask;
            };
            // A close that is not ours (the server refused a reconnect) dials again from the start.
            connection.Closed += error =>
            {
                if (!running.IsCancellationRequested)
                {
                    _ = ConnectAsync(connection, retry, running.Token);
                }
                return Task.CompletedTask;
            };

            _connection = connection;
            _running = running;
            _ = ConnectAsync(connection, retry, running.Token);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Cancelled first, so the Closed handler does not dial again. Requests stays open.
            _running?.Cancel();
            _running = null;
            if (_connection is { } connection)
            {
                _connection = null;
                await connection.DisposeAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RestartAsync(CancellationToken cancellationToken)
    {
        await StopAsync(cancellationToken);
        await StartAsync(cancellationToken);
    }

    public Task<bool> SendHeartbeatAsync(GatewayHeartbeat heartbeat, CancellationToken cancellationToken) =>
        Connected().InvokeAsync<bool>(GatewayHubMethods.Heartbeat, heartbeat, cancellationToken);

    public Task SendResponseAsync(GatewayResponseEnvelope response, CancellationToken cancellationToken) =>
        Connected().InvokeAsync(GatewayHubMethods.SubmitResponse, response, cancellationToken);

    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None);

    private HubConnection Connected() =>
        _connection is { State: HubConnectionState.Connected } connection
            ? connection
            : throw new InvalidOperationException("The cloud hub is not connected.");

    /// <summary>Dials until connected or stopped; a failure is logged once per outage.</summary>
    private async Task ConnectAsync(HubConnection connection, RetryPolicy retry, CancellationToken stop)
    {
        for (var attempt = 0; !stop.IsCancellationRequested; attempt++)
        {
            try
            {
                await connection.StartAsync(stop);
                logger.LogInformation("Connected to the cloud hub.");
                return;
            }
            catch (Exception ex) when (!stop.IsCancellationRequested)
            {
                if (attempt == 0)
                {
                    logger.LogWarning(ex, "The cloud hub is not reachable; retrying.");
                }
                try
                {
                    await Task.Delay(retry.NextRetryDelay(new RetryContext { PreviousRetryCount = attempt, RetryReason = ex })!.Value, stop);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            catch (Exception)
            {
                // Stopped while dialling.
                return;
            }
        }
    }

    /// <summary>Retries for ever, backing off to 30 seconds; a refused token is minted afresh next time.</summary>
    private sealed class RetryPolicy(DeviceTokenClient tokens) : IRetryPolicy
    {
        private static readonly TimeSpan[] Delays =
            [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            if (retryContext.RetryReason is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
            {
                tokens.Invalidate();
            }
            return Delays[Math.Min(retryContext.PreviousRetryCount, Delays.Length - 1)];
        }
    }
}
