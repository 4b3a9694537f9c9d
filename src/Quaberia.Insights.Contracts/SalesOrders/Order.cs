/*
 * Defines the JSON shape of a sales order as a positional record. Each property is bound to a
 * snake_case name, so System.Text.Json reads and writes those names instead of the C# property
 * names.
 */
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.SalesOrders;

/// <summary>
/// Only Id, Source and Number are declared non-nullable. The order date, expected date and exchange
/// rate are carried as strings, so no parsing or culture conversion happens here, while UpdatedAt
/// is a DateTime.
/// </summary>
public sealed record Order(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("party")] EntityRef? Party,
    [property: JsonPropertyName("order_date")] string? OrderDate,
    [property: JsonPropertyName("expected_date")] string? ExpectedDate,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("source_status")] string? SourceStatus,
    [property: JsonPropertyName("payment_status")] string? PaymentStatus,
    [property: JsonPropertyName("fulfilment_status")] string? FulfilmentStatus,
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("base_currency")] string? BaseCurrency,
    [property: JsonPropertyName("exchange_rate")] string? ExchangeRate,
    [property: JsonPropertyName("net")] DualAmount? Net,
    [property: JsonPropertyName("tax")] DualAmount? Tax,
    [property: JsonPropertyName("shipping")] DualAmount? Shipping,
    [property: JsonPropertyName("gross")] DualAmount? Gross,
    [property: JsonPropertyName("line_count")] int? LineCount,
    [property: JsonPropertyName("external_order_reference")] string? ExternalOrderReference);
