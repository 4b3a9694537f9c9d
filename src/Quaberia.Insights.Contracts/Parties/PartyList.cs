/*
 * Wraps one page of Party items together with its Page value for JSON.
 */
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Parties;

public sealed record PartyList(
    [property: JsonPropertyName("items")] IReadOnlyList<Party> Items,
    [property: JsonPropertyName("page")] Page Page);
