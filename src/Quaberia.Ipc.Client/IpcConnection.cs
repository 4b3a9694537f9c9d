using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using StreamJsonRpc;

namespace Quaberia.Ipc.Client;

/// <summary>
/// A live, verified connection to a service.
///
/// Generated clients build on this. It establishes the named pipe, verifies the server
/// before trusting it, applies the shared message format and method-name transform, and
/// exposes the two things a generated proxy needs:
/// <see cref="Get{TContract}"/> (typed call surface) and <see cref="NotifyAsync"/>.
/// </summary>
public sealed class IpcConnection : IAsyncDisposable
{
    private readonly IpcClientOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Serialises whole connect attempts, so the initial connect and a monitor-driven reconnect
    /// cannot both install a pipe and rpc at the same time.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync; it stops the reconnect loop and its delays, and the monitor
    /// checks it to tell a deliberate close from a dropped link.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    private NamedPipeClientStream? _pipe;
    private JsonRpc? _rpc;
    /// <summary>
    /// Replaced as a whole on each successful connect, never edited in place, so a reader sees
    /// either the old proxy set or the new one.
    /// </summary>
    private Dictionary<Type, object> _proxies = new();
    /// <summary>
    /// Holds either the background connect loop or the current drop watcher; DisposeAsync awaits
    /// whichever it is at that moment.
    /// </summary>
    private Task? _monitor;
    private bool _disposed;

    private IpcConnection(IpcClientOptions options, ILogger logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>Current state.</summary>
    public IpcConnectionState State { get; private set; } = IpcConnectionState.Disconnected;

    /// <summary>
    /// Protocol version the server reported on connect.
    /// </summary>
    public int ServerProtocolVersion { get; private set; }

    /// <summary>
    /// Raised after every state change.
    ///
    /// Handlers run on the configured <c>SynchronizationContext</c>, so touching UI
    /// state here is safe.
    /// </summary>
    public event EventHandler<IpcConnectionStateChanged>? StateChanged;

    /// <summary>
    /// Connect and verify, returning a usable connection.
    ///
    /// Throws rather than returning a half-open object: by the time this method
    /// returns, the server has been verified and the protocol version agreed.
    /// </summary>
    public static async Task<IpcConnection> ConnectAsync(
        IpcClientOptions options,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var connection = new IpcConnection(options, logger ?? NullLogger.Instance);
        // Errors are propagated, not retried; automatic reconnect begins only after the first
        // connect has succeeded.
        await connection.ConnectCoreAsync(isReconnect: false, cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Create a connection that establishes itself in the background.
    ///
    /// The call returns before the server is verified; check <see cref="State"/> or
    /// subscribe to <see cref="StateChanged"/> before using the proxies. This suits UI
    /// code that must not block startup.
    /// </summary>
    public static IpcConnection Start(IpcClientOptions options, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var connection = new IpcConnection(options, logger ?? NullLogger.Instance);
        // Runs without a caller token; it ends only when it connects, on a verification or version
        // failure, or on dispose.
        connection._monitor = connection.ConnectLoopAsync(
            isReconnect: false,
            delay: TimeSpan.Zero);
        return connection;
    }

    /// <summary>
    /// The proxy for a contract this connection was configured with.
    /// </summary>
    public TContract Get<TContract>() where TContract : class
    {
        // Throws the same way before the first connect, because no proxies have been attached yet.
        if (_proxies.TryGetValue(typeof(TContract), out var proxy))
            return (TContract)proxy;

        throw new IpcConfigurationException(
            $"No proxy attached for '{typeof(TContract).Name}'. Add " +
            $".AddContract<{typeof(TContract).Name}>() when building IpcClientOptions.");
    }

    /// <summary>
    /// Fire a remote notification by name on the generated contract.
    /// </summary>
    public Task NotifyAsync<TContract>(string methodName, params object?[] arguments)
        where TContract : class
    {
        var rpc = _rpc ?? throw new InvalidOperationException("Not connected.");
        // The method name is sent through the same per-contract transform the proxies use, so it
        // reaches the handler the server registered.
        var serverName = IpcNaming.WireMethodName(typeof(TContract), methodName);
        return rpc.NotifyAsync(serverName, arguments);
    }

    /// <summary>
    /// Round-trip a small request to confirm the link is alive and the server is
    /// responding. Returns the round-trip time.
    /// </summary>
    public async Task<long> PingAsync(CancellationToken cancellationToken = default)
    {
        var rpc = _rpc ?? throw new InvalidOperationException("Not connected.");
        return await rpc.InvokeWithCancellationAsync<long>(
            IpcProtocol.PingMethod,
            arguments: null,
            cancellationToken).ConfigureAwait(false);
    }

    // -- Connect ------------------------------------------------------------------

    private async Task ConnectCoreAsync(bool isReconnect, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The Connecting state is reported before verification, so listeners see it even for
            // attempts that are later refused.
            SetState(new IpcConnectionStateChanged(IpcConnectionState.Connecting, IsReconnect: isReconnect));

            if (_options.ServerIdentity.VerificationDisabledForSpike)
            {
                _logger.LogWarning(
                    "IPC server verification is DISABLED (spike setting). Anything that owns this " +
                    "pipe name will be trusted. Never ship this configuration.");
            }
            else if (!_options.ServerIdentity.RequireServiceSession)
            {
                _logger.LogWarning(
                    "IPC server is not required to run in session 0 (spike setting). A process in " +
                    "your own session can satisfy the remaining checks. Never ship this configuration.");
            }

            // The first pipe always asks for the narrow identification level, and it is always
            // verified before anything else happens.
            var pipe = await OpenVerifiedPipeAsync(
                TokenImpersonationLevel.Identification, cancellationToken).ConfigureAwait(false);

            // Identification lets the server learn who we are but stops it acting as us.
            // Impersonation is a wider grant and stays off unless explicitly requested.
            if (_options.AllowServerImpersonation)
            {
                // Raising the impersonation level means opening a new pipe, and that pipe goes
                // through verification again; the already verified handle cannot be upgraded.
                await pipe.DisposeAsync().ConfigureAwait(false);
                pipe = await OpenVerifiedPipeAsync(
                    TokenImpersonationLevel.Impersonation, cancellationToken).ConfigureAwait(false);
            }

            var formatter = new SystemTextJsonFormatter();
            _options.ConfigureJson?.Invoke(formatter.JsonSerializerOptions);

            // Pipe and message handler are wired together, but the rpc does not read until
            // StartListening, so attaching callbacks and proxies first cannot miss an early
            // message.
            var handler = new HeaderDelimitedMessageHandler(pipe, pipe, formatter);
            var rpc = new JsonRpc(handler);
            if (_options.SynchronizationContext is { } sync)
                rpc.SynchronizationContext = sync;

            // Callbacks the server may invoke on us.
            foreach (var (contract, instance) in _options.ClientCallbackTargets)
            {
                rpc.AddLocalRpcTarget(contract, instance, new JsonRpcTargetOptions
                {
                    MethodNameTransform = IpcNaming.MethodTransform(contract),
                    EventNameTransform = IpcNaming.MethodTransform(contract)
                });
            }

            var proxies = new Dictionary<Type, object>();
            foreach (var contract in _options.Contracts)
            {
                var proxy = rpc.Attach(contract, new JsonRpcProxyOptions
                {
                    MethodNameTransform = IpcNaming.MethodTransform(contract),
                    EventNameTransform = IpcNaming.MethodTransform(contract)
                });
                proxies[contract] = proxy;
            }

            // Proxies and callbacks are attached before listening starts; if the order were
            // reversed, a callback sent the moment the link opens could arrive with no handler.
            rpc.StartListening();

            // Ask the server what it speaks. Both sides fail fast on a mismatch rather
            // than failing later with an INVALID_PARAMS on an unrecognised method.
            int serverVersion;
            try
            {
                using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                handshakeCts.CancelAfter(_options.ConnectTimeout);
                // The handshake has its own timeout, separate from the connect timeout, so a
                // server that accepts the pipe and then stays silent cannot hang the attempt.
                // A cancelled request still waits for the server's answer, so the wait itself is
                // what the timeout ends.
                serverVersion = await rpc.InvokeWithCancellationAsync<int>(
                    IpcProtocol.ProtocolVersionMethod,
                    arguments: null,
                    handshakeCts.Token).WaitAsync(handshakeCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Each failure path disposes both rpc and pipe, because the fields still point at
                // the previous connection and nothing else owns these.
                rpc.Dispose();
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw new TimeoutException(
                    $"The server did not answer the protocol handshake within {_options.ConnectTimeout}.");
            }
            catch (Exception ex)
            {
                // A pipe that accepted the connection but cannot answer the protocol
                // query is almost certainly not our service: either a squatter or a
                // localhost proxy absorbed it. Failing here is what keeps an auto-
                // reconnect loop from sitting connected to something that will never
                // answer a call.
                rpc.Dispose();
                await pipe.DisposeAsync().ConfigureAwait(false);
                // A connect cancelled by the caller (or by dispose) stays a cancellation.
                if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
                    throw;
                // This exception type is what ConnectLoopAsync treats as fatal, so a pipe that
                // does not answer the handshake stops the loop instead of being retried.
                throw new IpcServerVerificationException(
                    $"The server did not answer the protocol handshake ({ex.Message}). " +
                    "Refusing to continue.");
            }

            if (serverVersion != _options.ExpectedProtocolVersion)
            {
                rpc.Dispose();
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw new IpcProtocolMismatchException(_options.ExpectedProtocolVersion, serverVersion);
            }

            // Fields are published only after verification and the version match, so a call never
            // reaches an unverified or mismatched server.
            _pipe = pipe;
            _rpc = rpc;
            _proxies = proxies;
            ServerProtocolVersion = serverVersion;

            _logger.LogInformation(
                "IPC connected to \\\\.\\pipe\\{PipeName} (protocol v{Version}).",
                _options.PipeName, serverVersion);

            SetState(new IpcConnectionStateChanged(IpcConnectionState.Connected, IsReconnect: isReconnect));

            // Watch for the connection to drop so a server restart (or an update) can be
            // recovered from without the UI having to notice.
            _monitor = MonitorAsync(rpc);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private async Task<NamedPipeClientStream> OpenVerifiedPipeAsync(
        TokenImpersonationLevel level,
        CancellationToken cancellationToken)
    {
        // HandleInheritability.None keeps child processes from inheriting the verified handle.
        var pipe = new NamedPipeClientStream(
            ".",
            _options.PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.WriteThrough,
            level,
            HandleInheritability.None);

        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectCts.CancelAfter(_options.ConnectTimeout);

            // If this throws, or the connect times out, the catch below disposes the pipe, so a
            // failed open never leaks a handle.
            await pipe.ConnectAsync(connectCts.Token).ConfigureAwait(false);

            // Verify immediately, before any byte is read or written. A process that
            // grabbed the pipe name must not get even a chance to observe our traffic.
            IpcServerVerifier.Verify(pipe, _options.ServerIdentity, _logger);
            return pipe;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task MonitorAsync(JsonRpc rpc)
    {
        Exception? error = null;
        try
        {
            await rpc.Completion.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // Dispose also completes the rpc; without this check a deliberate close would log a lost
        // connection and start reconnecting.
        if (_disposed || _lifetime.IsCancellationRequested)
            return;

        _logger.LogWarning(error, "IPC connection lost.");

        // Release the dead transport now. Without this, every reconnect attempt leaves
        // a half-open pipe behind, and the first call on the surviving object fails with
        // ObjectDisposedException (which the UI cannot translate) instead of reconnecting.
        rpc.Dispose();
        var pipe = _pipe;
        // Clears the field only if it still holds this rpc, so a newer connection installed in the
        // meantime is left untouched.
        if (ReferenceEquals(_rpc, rpc)) _rpc = null;
        if (pipe is not null)
        {
            _pipe = null;
            await pipe.DisposeAsync().ConfigureAwait(false);
        }

        SetState(new IpcConnectionStateChanged(IpcConnectionState.Faulted, Error: error));

        if (!_options.AutoReconnect)
            return;

        // The delay is 250 ms here, so a reconnect after a drop always waits briefly, unlike the
        // zero delay used by Start.
        await ConnectLoopAsync(isReconnect: true, delay: TimeSpan.FromMilliseconds(250))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Connect until successful, backing off exponentially between attempts.
    ///
    /// Reconnects go back through verification, so a new server is checked exactly
    /// like the first one was.
    /// </summary>
    private async Task ConnectLoopAsync(bool isReconnect, TimeSpan delay)
    {
        while (!_disposed && !_lifetime.IsCancellationRequested)
        {
            try
            {
                // A zero delay returns at once; for example, Start's first attempt does not wait
                // at all.
                await Task.Delay(delay, _lifetime.Token).ConfigureAwait(false);

                await ConnectCoreAsync(isReconnect, _lifetime.Token).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (IpcProtocolMismatchException ex)
            {
                // Not transient: retrying cannot fix a version skew. Stop and say so.
                _logger.LogError(ex, "IPC connect abandoned: protocol mismatch.");
                SetState(new IpcConnectionStateChanged(IpcConnectionState.Faulted, Error: ex, IsReconnect: isReconnect));
                return;
            }
            catch (IpcServerVerificationException ex)
            {
                _logger.LogError(ex, "IPC connect abandoned: server could not be verified.");
                SetState(new IpcConnectionStateChanged(IpcConnectionState.Faulted, Error: ex, IsReconnect: isReconnect));
                return;
            }
            catch (Exception ex)
            {
                // The delay doubles and is clamped: from 0 it becomes 250 ms, then 500, 1000, and
                // so on, up to MaxReconnectDelay.
                delay = TimeSpan.FromMilliseconds(Math.Min(
                    Math.Max(delay.TotalMilliseconds * 2, 250),
                    _options.MaxReconnectDelay.TotalMilliseconds));

                _logger.LogDebug(ex, "IPC connect attempt failed; retrying in {Delay}.", delay);
            }
        }
    }

    private void SetState(IpcConnectionStateChanged change)
    {
        State = change.State;

        var context = _options.SynchronizationContext;
        if (context is not null)
        {
            // State is updated synchronously, but with a context set the event is posted; a
            // handler may therefore read a State newer than the change it was given.
            context.Post(_ => StateChanged?.Invoke(this, change), null);
            return;
        }

        StateChanged?.Invoke(this, change);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only one disposal proceeds; later calls return at once.
        if (_disposed) return;
        _disposed = true;

        // Cancel first, so the monitor and the loop see the lifetime ended and do not start a
        // reconnect against the transport being torn down below.
        _lifetime.Cancel();

        _rpc?.Dispose();
        if (_pipe is not null)
            await _pipe.DisposeAsync().ConfigureAwait(false);

        if (_monitor is not null)
        {
            // Waits for any in-flight connect or monitor to finish before the semaphore and token
            // source it uses are disposed.
            try { await _monitor.ConfigureAwait(false); }
            catch { /* already torn down */ }
        }

        _lifetime.Dispose();
        _mutex.Dispose();
    }
}

/// <summary>Connection state, reported through <see cref="IpcConnection.StateChanged"/>.</summary>
public sealed record IpcConnectionStateChanged(
    IpcConnectionState State,
    Exception? Error = null,
    bool IsReconnect = false);
