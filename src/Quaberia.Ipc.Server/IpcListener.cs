using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Quaberia.Ipc.Server;

/// <summary>
/// Accepts connections on the pipe. Each connection gets its own DI scope, its caller's identity,
/// every registered endpoint under its contract's method prefix with its events forwarded, the
/// control methods, and the authorization policy on every call but the reserved <c>$/</c> ones.
/// </summary>
internal sealed class IpcListener(
    IpcServerOptions options,
    IServiceScopeFactory scopes,
    IEnumerable<IpcEndpointRegistration> endpoints,
    IEnumerable<IpcClientCallbackRegistration> callbacks,
    ILogger<IpcListener> logger) : BackgroundService
{
    private readonly List<Task> _connections = new();
    private PipeSecurity? _security;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (OperatingSystem.IsWindows())
        {
            _security = IpcSecurity.Build(options, logger);
        }

        // A connection holds a slot while it is served, so no more than the configured count are
        // served at once; one more instance is always listening.
        using SemaphoreSlim slots = new(options.MaxConcurrentConnections, options.MaxConcurrentConnections);
        NamedPipeServerStream? listening = null;
        try
        {
            listening = CreateInstance(isFirstInstance: true);
            while (true)
            {
                // A client arriving while every slot is taken waits on the listening instance
                // until a slot frees or its own timeout ends the attempt.
                await slots.WaitAsync(stoppingToken);
                try
                {
                    await listening.WaitForConnectionAsync(stoppingToken);
                }
                catch (IOException ex)
                {
                    // The client went away while connecting: this instance is spent, not the server.
                    logger.LogDebug(ex, "IPC client left while connecting.");
                    slots.Release();
                    // The next instance first, so the name never goes missing (as below).
                    NamedPipeServerStream spent = listening;
                    listening = CreateInstance(isFirstInstance: false);
                    spent.Dispose();
                    continue;
                }

                NamedPipeServerStream connected = listening;

                // The next instance listens before this one is served, so the name never goes
                // missing (off Windows the socket closes with its last instance and drops the
                // clients waiting on it).
                listening = CreateInstance(isFirstInstance: false);

                Task connection = ServeAsync(connected, slots, stoppingToken);
                lock (_connections)
                {
                    _connections.RemoveAll(t => t.IsCompleted);
                    _connections.Add(connection);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            listening?.Dispose();
            Task[] open;
            lock (_connections)
            {
                open = _connections.ToArray();
            }

            // The stopping token has closed each of them; wait for their scopes to be disposed.
            await Task.WhenAll(open);
        }
    }

    private NamedPipeServerStream CreateInstance(bool isFirstInstance)
    {
        if (OperatingSystem.IsWindows())
        {
            return NamedPipeServerFactory.Create(
                options.PipeName, options.MaxConcurrentConnections + 1, _security!, isFirstInstance);
        }

        // Off Windows the pipe is a Unix domain socket; its file mode stands in for the ACL: owner
        // only by default, every local user when the options allow all local users.
        NamedPipeServerStream pipe = new(
            options.PipeName,
            PipeDirection.InOut,
            options.MaxConcurrentConnections + 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (isFirstInstance ? PipeOptions.FirstPipeInstance : PipeOptions.None));
        if (isFirstInstance && options.AllowsAllLocalUsers)
        {
            File.SetUnixFileMode(
                Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + options.PipeName),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead
                    | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
        }

        return pipe;
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, SemaphoreSlim slots, CancellationToken stoppingToken)
    {
        try
        {
            await using AsyncServiceScope scope = scopes.CreateAsyncScope();
            IpcCallContext context = scope.ServiceProvider.GetRequiredService<IpcCallContext>();
            InitialiseCallContext(context, pipe);

            SystemTextJsonFormatter formatter = new();
            options.ConfigureJson?.Invoke(formatter.JsonSerializerOptions);
            // Resolved here rather than injected, so a missing policy is reported by the validator.
            IIpcAuthorizationPolicy policy = scope.ServiceProvider.GetRequiredService<IIpcAuthorizationPolicy>();
            using AuthorizingJsonRpc rpc = new(
                new HeaderDelimitedMessageHandler(pipe, pipe, formatter), logger, policy, context);

            rpc.AddLocalRpcMethod(IpcProtocol.ProtocolVersionMethod, new Func<int>(() => options.ProtocolVersion));
            rpc.AddLocalRpcMethod(IpcProtocol.PingMethod, new Func<long>(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            foreach (IpcEndpointRegistration endpoint in endpoints)
            {
                rpc.AddLocalRpcTarget(endpoint.Contract, scope.ServiceProvider.GetRequiredService(endpoint.Implementation), new JsonRpcTargetOptions
                {
                    MethodNameTransform = IpcNaming.MethodTransform(endpoint.Contract),
                    EventNameTransform = IpcNaming.MethodTransform(endpoint.Contract),
                    NotifyClientOfEvents = true
                });
            }

            scope.ServiceProvider.GetRequiredService<IpcClientProxyRegistry>().Attach(rpc, callbacks);

            using CancellationTokenRegistration stop = stoppingToken.Register(rpc.Dispose);
            rpc.StartListening();
            logger.LogDebug("IPC client {Caller} connected.", context.CallerUserName);
            try
            {
                await rpc.Completion;
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "IPC connection from {Caller} ended with an error.", context.CallerUserName);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "IPC connection could not be served.");
        }
        finally
        {
            pipe.Dispose();
            slots.Release();
        }
    }

    private void InitialiseCallContext(IpcCallContext context, NamedPipeServerStream pipe)
    {
        if (OperatingSystem.IsWindows())
        {
            InitialiseFromToken(context, pipe);
            return;
        }

        // Off Windows the kernel's peer credentials name the caller's account.
        if (UnixPeerCredentials.TryGet(pipe.SafePipeHandle, out _, out uint uid))
        {
            context.Initialise(pipe, UnixPeerCredentials.UserName(uid), null,
                new HashSet<SecurityIdentifier>(), TokenImpersonationLevel.None, uid);
        }
        else
        {
            logger.LogWarning("IPC caller's peer credentials could not be read; the caller is unauthenticated.");
        }
    }

    [SupportedOSPlatform("windows")]
    private void InitialiseFromToken(IpcCallContext context, NamedPipeServerStream pipe)
    {
        string name = "<unknown>";
        SecurityIdentifier? sid = null;
        HashSet<SecurityIdentifier> groups = new();
        TokenImpersonationLevel level = TokenImpersonationLevel.None;
        try
        {
            // The client's token is visible only while impersonating it; Identification level is
            // enough to read it.
            pipe.RunAsClient(() =>
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                name = identity.Name;
                sid = identity.User;
                level = identity.ImpersonationLevel;
                foreach (IdentityReference group in identity.Groups ?? new IdentityReferenceCollection())
                {
                    if (group is SecurityIdentifier groupSid)
                    {
                        groups.Add(groupSid);
                    }
                }
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "IPC caller's token could not be read; the caller is unauthenticated.");
        }

        context.Initialise(pipe, name, sid, groups, level);
    }

    /// <summary>Runs the authorization policy before every call that is not a reserved <c>$/</c> one.</summary>
    private sealed class AuthorizingJsonRpc(
        IJsonRpcMessageHandler handler,
        ILogger logger,
        IIpcAuthorizationPolicy policy,
        IpcCallContext context) : SanitisingJsonRpc(handler, logger)
    {
        protected override async ValueTask<JsonRpcMessage> DispatchRequestAsync(
            JsonRpcRequest request, TargetMethod targetMethod, CancellationToken cancellationToken)
        {
            string method = request.Method ?? string.Empty;
            if (!method.StartsWith(IpcProtocol.ReservedPrefix, StringComparison.Ordinal)
                && !await policy.AuthorizeAsync(context, method, cancellationToken))
            {
                return new JsonRpcError
                {
                    RequestId = request.RequestId,
                    Error = new JsonRpcError.ErrorDetail
                    {
                        Code = JsonRpcErrorCode.InvocationError,
                        Message = $"The call to {method} is not authorized."
                    }
                };
            }

            return await base.DispatchRequestAsync(request, targetMethod, cancellationToken);
        }
    }
}
