using System;
using System.Collections.Generic;

namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>One log event as shipped by the gateway.</summary>
public sealed record GatewayLogEventDto(
    DateTime TimestampUtc,
    string Level,
    string Category,
    string Message,
    string? Exception);

/// <summary>A batch of log events the gateway ships.</summary>
public sealed record GatewayLogBatch(IReadOnlyList<GatewayLogEventDto> Events);
