/*
 * Immutable records for gateway messaging: a request envelope carrying the query, its JSON
 * arguments and per-request limits; a response envelope holding either a result or an error; and a
 * heartbeat reporting installed plugins and connection status.
 */
using System;
using System.Collections.Generic;
using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>
/// Arguments travel as one raw JSON string, and the deadline and row and byte limits travel with
/// each request.
/// </summary>
public sealed record GatewayRequestEnvelope(
    string ProtocolVersion,
    string RequestId,
    string TenantId,
    string GatewayId,
    string ConnectionId,
    string CompanyId,
    string QueryId,
    string ArgumentsJson,
    DateTime IssuedUtc,
    DateTime DeadlineUtc,
    int MaximumRows,
    int MaximumResultBytes,
    string TraceParent = null, // Optional, can be null
    string Signature = null); // Optional, can be null

public sealed record GatewayResponseEnvelope(
    string RequestId,
    bool Success,
    string ResultJson, // Optional, can be null
    QueryError Error) // Optional, can be null
{
    /// <summary>
    /// When built through these factories, Success tells which field is filled: Ok leaves Error
    /// null, and Fail leaves ResultJson null.
    /// </summary>
    public static GatewayResponseEnvelope Ok(string requestId, string resultJson) =>
        new(requestId, true, resultJson, null);

    public static GatewayResponseEnvelope Fail(string requestId, QueryError error) =>
        new(requestId, false, null, error);
}

/// <summary>
/// Each heartbeat reports a gateway's plugin manifests and connection states together.
/// </summary>
public sealed record GatewayHeartbeat(
    string GatewayId,
    string AppVersion,
    IReadOnlyList<PluginManifestInfo> Plugins,
    IReadOnlyList<ConnectionStatusInfo> Connections);

public sealed record PluginManifestInfo(
    string ConnectorType,
    string ConnectorVersion,
    IReadOnlyList<string> ToolGroups,
    IReadOnlyList<string> SupportedQueries);

public sealed record ConnectionStatusInfo(
    string ConnectionId,
    string Status,
    DateTime? LastSyncUtc, // Optional, can be null
    string ProjectionHealth);
