/*
 * Tests the named-pipe IPC client and server together inside one process. A hosted server exposes
 * ITestService through TestEndpoint under TestPolicy, and IpcConnection clients verify it by the
 * pipe owner's process name. Each test instance uses its own random pipe name, so one test never
 * reaches another's server. StartServerAsync and Client build the two sides with the same protocol
 * version unless a test changes one. Next and HeldContext let a test subscribe to StateChanged
 * before a background connection can post a change. The tests cover calls and events, fatal
 * connect errors, reconnecting after a restart, and the connection limit.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quaberia.Ipc.Client;
using Quaberia.Ipc.Server;
using StreamJsonRpc;

namespace Quaberia.Ipc.Tests;

public interface ITestService
{
    event EventHandler<string>? Announced;

    Task<string> EchoAsync(string text, CancellationToken cancellationToken = default);

    Task AnnounceAsync(string text, CancellationToken cancellationToken = default);

    Task<string> ForbiddenAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Receives the caller's IpcCallContext, so EchoAsync answers with that caller's user name, a colon
/// and the text, e.g. user:hi.
/// </summary>
public sealed class TestEndpoint(IpcCallContext caller) : ITestService, IIpcEndpoint
{
    public event EventHandler<string>? Announced;

    public Task<string> EchoAsync(string text, CancellationToken cancellationToken = default) =>
        Task.FromResult(caller.CallerUserName + ":" + text);

    public Task AnnounceAsync(string text, CancellationToken cancellationToken = default)
    {
        // Raised on the server; the client observes it through the proxy's event of the same name.
        Announced?.Invoke(this, text);
        return Task.CompletedTask;
    }

    public Task<string> ForbiddenAsync(CancellationToken cancellationToken = default) => Task.FromResult("ran");
}

/// <summary>Authenticated callers may call everything but ForbiddenAsync.</summary>
public sealed class TestPolicy : IIpcAuthorizationPolicy
{
    /// <summary>
    /// Compares against the method's wire name from IpcNaming, the form in which the call arrives,
    /// not its C# name.
    /// </summary>
    public ValueTask<bool> AuthorizeAsync(IpcCallContext context, string method, CancellationToken cancellationToken) =>
        new(context.IsAuthenticated
            && method != IpcNaming.WireMethodName(typeof(ITestService), nameof(ITestService.ForbiddenAsync)));
}

public class IpcTests
{
    /// <summary>
    /// Set in the static constructor, so the variable is in place before any test in the class
    /// builds a client or server.
    /// </summary>
    static IpcTests() => Environment.SetEnvironmentVariable("QUABERIA_IPC_SPIKE", "1");

    /// <summary>
    /// Client and server share this process, so the pipe's owner has this process's name.
    /// </summary>
    private static readonly string Me = Process.GetCurrentProcess().ProcessName;
    /// <summary>
    /// Twelve hex characters of a new GUID give each test instance its own pipe.
    /// </summary>
    private readonly string _pipe = "quaberia-ipc-test-" + Guid.NewGuid().ToString("N")[..12];

    private async Task<IHost> StartServerAsync(int version = 2, int maxConnections = 4)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // AllowAllLocalUsers admits any local user at the pipe; TestPolicy then decides for each
        // method.
        builder.Services.AddQuaberiaIpcServer(o => o
                .WithPipeName(_pipe)
                .WithProtocolVersion(version)
                .WithMaxConcurrentConnections(maxConnections)
                .AllowAllLocalUsers())
            .AddEndpoint<ITestService, TestEndpoint>()
            .AddAuthorization<TestPolicy>();
        IHost host = builder.Build();
        await host.StartAsync();
        return host;
    }

    // The server is verified as the app verifies the service: the pipe owner's process name,
    // found from the pipe itself.
    private IpcClientOptions Client(int version = 2, string? processName = null, SynchronizationContext? context = null)
    {
        IpcClientOptionsBuilder builder = new IpcClientOptionsBuilder()
            .WithPipeName(_pipe)
            .WithProtocolVersion(version)
            .AddContract<ITestService>()
            .RequireServerProcessName(processName ?? Me)
            .AllowConsoleHostedServerForLocalSpikeOnly()
            .WithConnectTimeout(TimeSpan.FromSeconds(2))
            .WithAutoReconnect(true, TimeSpan.FromSeconds(1));
        return (context is null ? builder : builder.WithSynchronizationContext(context)).Build();
    }

    /// <summary>
    /// Holds the state changes a started connection posts until the test has subscribed, as the
    /// app's UI thread does while its form loads.
    /// </summary>
    private sealed class HeldContext : SynchronizationContext
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps Open from running the held callbacks inline on its
        /// caller's thread.
        /// </summary>
        private readonly TaskCompletionSource _open = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Each posted callback waits until Open is called and then runs on the thread pool, with
        /// no order kept between callbacks.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) =>
            _open.Task.ContinueWith(_ => d(state), TaskScheduler.Default);

        public void Open() => _open.TrySetResult();
    }

    private static Task<IpcConnectionStateChanged> Next(
        IpcConnection connection, Func<IpcConnectionStateChanged, bool> match)
    {
        // Subscribes before returning, so only changes after this call are seen; the handler is
        // never removed, and the task faults after 20 seconds without a match.
        TaskCompletionSource<IpcConnectionStateChanged> seen = new(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.StateChanged += (_, e) =>
        {
            if (match(e)) seen.TrySetResult(e);
        };
        return seen.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact(Timeout = 60_000)]
    public async Task Connects_calls_as_the_caller_and_receives_events()
    {
        using IHost host = await StartServerAsync();
        await using IpcConnection connection = await IpcConnection.ConnectAsync(Client());
        ITestService service = connection.Get<ITestService>();

        Assert.Equal(2, connection.ServerProtocolVersion);
        // The server runs in this process as the same user, so the echo starts with this user's
        // name.
        Assert.Equal(Environment.UserName + ":hi", await service.EchoAsync("hi"));

        TaskCompletionSource<string> announced = new(TaskCreationOptions.RunContinuationsAsynchronously);
        service.Announced += (_, text) => announced.TrySetResult(text);
        await service.AnnounceAsync("news");
        Assert.Equal("news", await announced.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        RemoteInvocationException refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => service.ForbiddenAsync());
        Assert.Contains("not authorized", refused.Message);
        await host.StopAsync();
    }

    [Theory(Timeout = 60_000)]
    [InlineData(3, null, typeof(IpcProtocolMismatchException))]
    [InlineData(2, "not-the-service", typeof(IpcServerVerificationException))]
    public async Task A_fatal_connect_error_ends_the_connect_loop(int clientVersion, string? processName, Type expected)
    {
        using IHost host = await StartServerAsync();
        HeldContext context = new();
        // Start returns at once and connects in the background; the held context keeps its state
        // changes from running before Next has subscribed.
        await using IpcConnection connection = IpcConnection.Start(Client(clientVersion, processName, context));
        Task<IpcConnectionStateChanged> fatal = Next(connection, e => e.Error is not null);
        context.Open();

        // Client version 3 against a server of version 2 gives a protocol mismatch, and a wrong
        // process name fails server verification.
        IpcConnectionStateChanged faulted = await fatal;

        Assert.Equal(IpcConnectionState.Faulted, faulted.State);
        Assert.IsType(expected, faulted.Error);
        // After a short wait the state must still be Faulted, showing the connect loop did not try
        // again.
        await Task.Delay(600);
        Assert.Equal(IpcConnectionState.Faulted, connection.State);
        await host.StopAsync();
    }

    [Fact(Timeout = 60_000)]
    public async Task Reconnects_after_the_server_restarts()
    {
        IHost host = await StartServerAsync();
        HeldContext context = new();
        await using IpcConnection connection = IpcConnection.Start(Client(context: context));
        Task<IpcConnectionStateChanged> connected = Next(connection, e => e.State == IpcConnectionState.Connected);
        context.Open();
        await connected;

        // Subscribed before the host stops, so the Faulted change cannot be missed.
        Task<IpcConnectionStateChanged> lost = Next(connection, e => e.State == IpcConnectionState.Faulted);
        await host.StopAsync();
        host.Dispose();
        await lost;

        // Subscribed before the restart, so the reconnect, made with the 1-second interval given
        // to WithAutoReconnect, is caught.
        Task<IpcConnectionStateChanged> reconnected = Next(connection, e => e.State == IpcConnectionState.Connected);
        using IHost restarted = await StartServerAsync();
        Assert.True((await reconnected).IsReconnect);
        Assert.Equal(Environment.UserName + ":again", await connection.Get<ITestService>().EchoAsync("again"));
        await restarted.StopAsync();
    }

    [Fact(Timeout = 60_000)]
    public async Task Serves_no_more_connections_than_configured()
    {
        using IHost host = await StartServerAsync(maxConnections: 1);
        // Holds the only connection the server allows.
        IpcConnection first = await IpcConnection.ConnectAsync(Client());

        // With the slot taken, a second client is not served and fails with TimeoutException under
        // the 2-second connect timeout.
        await Assert.ThrowsAsync<TimeoutException>(() => IpcConnection.ConnectAsync(Client()));
        // Cancelled by its caller while the handshake waits, a connect ends cancelled, not refused.
        using CancellationTokenSource cancel = new(TimeSpan.FromMilliseconds(500));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => IpcConnection.ConnectAsync(Client(), cancellationToken: cancel.Token));

        // Releasing the first connection frees the slot, so the next connect is served.
        await first.DisposeAsync();
        await using IpcConnection next = await IpcConnection.ConnectAsync(Client());
        Assert.Equal(Environment.UserName + ":ok", await next.Get<ITestService>().EchoAsync("ok"));
        await host.StopAsync();
    }
}
