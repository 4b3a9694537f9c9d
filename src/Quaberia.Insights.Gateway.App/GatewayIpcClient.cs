using System.Runtime.InteropServices;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Ipc.Client;

namespace Quaberia.Insights.Gateway.App;

/// <summary>
/// The gateway IPC wiring the app uses to reach the service over a named
/// pipe. The client only accepts a server that is the signed service binary
/// under Program Files, running under the expected process name as a
/// Windows service (off Windows: the expected process name, see BuildOptions).
/// </summary>
internal static class GatewayIpcClient
{
    public const string NotReachableMessage =
        "Could not reach the gateway service. Is the Quaberia Insights Gateway service installed and running?";

    /// <summary>
    /// The server must pass every Require check below (process name, service session, signed image
    /// at the fixed install path with this publisher) before the app talks to it; moving the
    /// install path or renaming the exe breaks the connection.
    /// </summary>
    public static IpcClientOptions BuildOptions(SynchronizationContext? uiContext)
    {
        const string publisher = "Quaberia Software Limited";

        var builder = new IpcClientOptionsBuilder()
            .WithPipeName(GatewayIpc.PipeName)
            .WithProtocolVersion(GatewayIpc.ProtocolVersion)
            .AddContract<IGatewayAdmin>()
            .RequireServerProcessName(GatewayIpc.ServiceProcessName);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            builder
                .RequireServiceSession()
                // Where the installer puts the service, under Program Files.
                .RequireSignedServerImage(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Quaberia", "Insights Gateway", "service", "Quaberia.Insights.Gateway.Service.exe"),
                    publisher);
        }
        else
        {
            // Elsewhere there are no sessions nor Authenticode, and the service runs attached: the
            // process name behind the pipe (from the socket's peer credentials) is checked, and the
            // IPC library honours a console-hosted server only in a Debug build or with
            // QUABERIA_IPC_SPIKE=1.
            builder.AllowConsoleHostedServerForLocalSpikeOnly();
        }

        return builder
            .WithConnectTimeout(TimeSpan.FromSeconds(5))
            .WithAutoReconnect(true, TimeSpan.FromSeconds(10))
            .WithSynchronizationContext(uiContext)
            .Build();
    }

    /// <summary>
    /// A lost connection becomes the friendly not-running message; any other failure shows its own
    /// text.
    /// </summary>
    public static string UserMessage(Exception ex) =>
        ex is StreamJsonRpc.ConnectionLostException ? NotReachableMessage : ex.Message;
}
