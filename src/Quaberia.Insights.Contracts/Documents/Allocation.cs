/*
 * Defines an immutable record for one allocation, which ties a payment to a document with an
 * amount in DualAmount form. Each JsonPropertyName attribute sets the snake_case JSON key
 * separately from the C# parameter name.
 */
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Documents;

/// <summary>
/// The allocation date and exchange rate are kept as strings, so any parsing of them is left to the
/// code that reads them.
/// </summary>
public sealed record Allocation(
    [property: JsonPropertyName("id")]              string Id,
    [property: JsonPropertyName("source")]          SourceRef Source,
    [property: JsonPropertyName("updated_at")]      DateTime? UpdatedAt,
    [property: JsonPropertyName("payment")]         EntityRef Payment,
    [property: JsonPropertyName("document")]        EntityRef Document,
    [property: JsonPropertyName("allocation_date")] string? AllocationDate,
    [property: JsonPropertyName("currency")]        string? Currency,
    [property: JsonPropertyName("base_currency")]   string? BaseCurrency,
    [property: JsonPropertyName("exchange_rate")]   string? ExchangeRate,
    [property: JsonPropertyName("amount")]          DualAmount Amount,
    [property: JsonPropertyName("reversed")]        bool Reversed);
