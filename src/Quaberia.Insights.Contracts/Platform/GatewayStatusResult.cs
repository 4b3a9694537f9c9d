namespace Quaberia.Insights.Contracts.Platform;

using System.Text.Json.Serialization;

/// <summary>
/// Status of a single gateway in the fleet.
/// </summary>
public sealed record GatewayInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("last_seen_at")] DateTime? LastSeenAt,
    [property: JsonPropertyName("connection_ids")] IReadOnlyList<string> ConnectionIds);

/// <summary>
/// List of gateways in the fleet, paginated.
/// </summary>
public sealed record GatewayStatusResult(
    [property: JsonPropertyName("items")] IReadOnlyList<GatewayInfo> Items,
    [property: JsonPropertyName("page")] Page Page);
