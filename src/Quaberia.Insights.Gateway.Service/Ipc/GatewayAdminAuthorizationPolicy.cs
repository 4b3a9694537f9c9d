using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Ipc;

namespace Quaberia.Insights.Gateway.Service.Ipc;

/// <summary>
/// Authorisation for the gateway admin endpoint.
///
/// <para>Allows a call only when it names a known admin method and the caller is authenticated;
/// every denial is logged with the caller for the audit trail.</para>
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class GatewayAdminAuthorizationPolicy : IIpcAuthorizationPolicy
{
    private readonly ILogger<GatewayAdminAuthorizationPolicy> _logger;

    /// <summary>
    /// Every admin method, named from the <i>interface</i> rather than retyped: hand-typed names
    /// would be one method rename away from failing closed. Built once — this runs on every call.
    /// </summary>
    private static HashSet<string> BuildMethodSet()
    {
        // Each entry is the interface prefix plus the member name, so renaming a member on
        // IGatewayAdmin changes the set along with it.
        var prefix = IpcNaming.PrefixFor(typeof(IGatewayAdmin));
        // Ordinal comparison means a method name that differs only in case is treated as unknown
        // and denied.
        return new HashSet<string>(StringComparer.Ordinal)
        {
            prefix + nameof(IGatewayAdmin.GetStatusAsync),
            prefix + nameof(IGatewayAdmin.BeginEnrolmentAsync),
            prefix + nameof(IGatewayAdmin.CompleteEnrolmentAsync),
            prefix + nameof(IGatewayAdmin.TriggerSyncAsync),
            prefix + nameof(IGatewayAdmin.UnenrolAsync),
            prefix + nameof(IGatewayAdmin.SetConnectionSettingsAsync),
            prefix + nameof(IGatewayAdmin.ListConnectorsAsync),
            prefix + nameof(IGatewayAdmin.ListCloudConnectionsAsync),
            prefix + nameof(IGatewayAdmin.ListCompaniesAsync),
            prefix + nameof(IGatewayAdmin.CreateConnectionAsync),
            prefix + nameof(IGatewayAdmin.DeleteConnectionAsync),
            prefix + nameof(IGatewayAdmin.GetSyncSettingsAsync),
            prefix + nameof(IGatewayAdmin.SetSyncSettingsAsync),
            prefix + nameof(IGatewayAdmin.RespondToUpdateAsync),
            prefix + nameof(IGatewayAdmin.CheckForUpdatesAsync),
        };
    }

    /// <summary>
    /// Every admin method, derived from <see cref="IGatewayAdmin"/> so adding one can never leave a
    /// hand-typed duplicate silently failing closed. Built once in the static initialiser.
    /// </summary>
    private static readonly HashSet<string> AdminMethods = BuildMethodSet();

    public GatewayAdminAuthorizationPolicy(ILogger<GatewayAdminAuthorizationPolicy> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Both checks must pass. An unknown method is denied even for an authenticated caller, and a
    /// known method is denied for an unauthenticated one.
    /// </summary>
    public ValueTask<bool> AuthorizeAsync(
        IpcCallContext context,
        string method,
        CancellationToken cancellationToken)
    {
        // Admin methods need an authenticated caller.
        if (AdminMethods.Contains(method) && context.IsAuthenticated)
        {
            return ValueTask.FromResult(true);
        }

        // Denials are the one thing worth logging unconditionally — configuration is machine-wide,
        // so an unexpected caller is always interesting. The caller is logged for the audit trail.
        _logger.LogError(
            "Denied IPC call to {Method} from {Caller}.",
            method,
            context.CallerUserName);

        // Every path other than the explicit allow above ends here, so the policy fails closed.
        return ValueTask.FromResult(false);
    }
}
