using System;

namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>
/// Read-only view of the locally installed gateway's own
/// enrolment and connection state. Sourced from the gateway's existing
/// <c>IGatewayEnrollmentService</c>/<c>IGatewayConnectionRulesRepository</c> —
/// gateway-only data: the shared <c>AdminStatus</c> payload must never carry this.
/// </summary>
public sealed record GatewayStatus(
    bool Enrolled,
    string GatewayId,
    string CloudState,
    string AppVersion,
    GatewayConnectionRow[] Connections,
    string? CloudUrl = null);

/// <summary>
/// One connection managed by the local gateway — a richer view than
/// <see cref="CloudConnectionRow"/> (which is the cloud's last-reported view of
/// an enrolled gateway's connections): includes the connector type and the
/// last successful sync time.
/// </summary>
public sealed record GatewayConnectionRow(
    string ConnectionId,
    string DisplayName,
    string ConnectorType,
    DateTime? LastSyncUtc,
    string Health);
