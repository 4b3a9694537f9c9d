/*
 * Immutable records carry one gateway configuration: a version number, the connection list, shared
 * limits and per-query policies, with no behaviour beyond record equality.
 */
using System.Collections.Generic;

namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>A versioned view of the configuration Quaberia hub authored for this gateway.</summary>
public sealed record GatewayConfigSnapshot(
    int Version,
    IReadOnlyList<GatewayConnectionConfig> Connections,
    GatewayPolicies Policies,
    IReadOnlyList<GatewayQueryPolicy> Queries);

/// <summary>
/// One connection; the record keeps its settings as a plain string and never parses it, so every
/// connector type fits this shape.
/// </summary>
public sealed record GatewayConnectionConfig(
    string ConnectionId,
    string CompanyId,
    string ConnectorType,
    string DisplayName,
    string SettingsJson);

/// <summary>
/// LogShipLevel becomes "warning" when a caller leaves it out.
/// </summary>
public sealed record GatewayPolicies(
    int MaxConcurrentPerConnection,
    int MaxPendingRequests,
    string LogShipLevel = "warning");
