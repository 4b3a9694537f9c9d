namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>
/// Cloud-driven connection management contracts. Sent from the central
/// cloud to an enrolled gateway to provision or decommission
/// a connection remotely. The cloud never holds the customer's
/// ERP credentials or VPN details for these calls — those are collected and
/// encrypted locally by the gateway's own ERP connection wizard; the
/// cloud's role is to *request* and *observe*.
///
/// <para><b>"No new connection idea":</b> the cloud pipeline publishes these
/// through the same <c>HostedGatewayChannel</c> gateway-command-pull mechanism
/// as every other cloud-driven gateway operation — no inbound port. The gateway
/// store-and-forwards the matching result the same way it forwards a sync
/// result.</para>
///
/// <para>The connector-agnostic core resolves a payload's
/// <see cref="CreateConnectionPayload.ConnectorType"/> to the loaded connector's
/// settings renderer and tester, exactly like <c>TestConnectionCommand</c> and
/// <c>SaveErpSettingsCommand</c> already do.</para>
/// </summary>
public sealed record CreateConnectionPayload(
    string ConnectorType,
    string DisplayName,
    string CompanyId,
    // assisted onboarding — proxy on-ramp: when CompanyId is blank (no gateway
    // company yet) the cloud carries the company's registered display name so
    // the gateway's create command can register that company locally on demand.
    string NewCompanyName,
    string SettingsJson);

/// <summary>
/// Outcome the gateway reports back for a create request. When Created is false, Message is the
/// only field to rely on; ConnectionId and CompanyName default to null, so a failed result can be
/// built from the first two arguments alone.
/// </summary>
public sealed record CreateConnectionResult(
    bool Created,
    string Message,
    string? ConnectionId = null,
    string? CompanyName = null);

/// <summary>
/// Carries only the connection's identifier, so the cloud can request a removal without holding any
/// of the connection's settings or credentials.
/// </summary>
public sealed record DeleteConnectionPayload(string ConnectionId);
