namespace Quaberia.Insights.Contracts.Platform;

using System.Text.Json.Serialization;

/// <summary>
/// Status of a connection including gateway availability and the
/// queryable gate.
/// </summary>
public sealed record ConnectionStatusResult(
    [property: JsonPropertyName("connection")] ConnectionInfo Connection,
    [property: JsonPropertyName("gateway_id")] string? GatewayId,
    [property: JsonPropertyName("gateway_online")] bool? GatewayOnline,
    [property: JsonPropertyName("gateway_last_seen_at")] DateTime? GatewayLastSeenAt,
    [property: JsonPropertyName("last_successful_read_at")] DateTime? LastSuccessfulReadAt,
    [property: JsonPropertyName("last_failed_read_at")] DateTime? LastFailedReadAt,
    [property: JsonPropertyName("last_error_code")] string? LastErrorCode,
    [property: JsonPropertyName("queryable")] bool Queryable);
