/*
 * Immutable records define the JSON shape of sales quotes and order summaries. JsonPropertyName
 * fixes each wire name in snake_case, and it takes precedence over any naming policy that
 * System.Text.Json is configured with. The two list records each pair their entries with a Page
 * value.
 */
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.SalesOrders;

/// <summary>
/// Dates and the exchange rate are plain strings, so their text passes through exactly as given.
/// UpdatedAt, ExpiryDate, SourceStatus and Order may be null.
/// </summary>
public sealed record Quote(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("party")] EntityRef Party,
    [property: JsonPropertyName("quote_date")] string QuoteDate,
    [property: JsonPropertyName("expiry_date")] string? ExpiryDate,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source_status")] string? SourceStatus,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("base_currency")] string BaseCurrency,
    [property: JsonPropertyName("exchange_rate")] string ExchangeRate,
    [property: JsonPropertyName("net")] DualAmount Net,
    [property: JsonPropertyName("tax")] DualAmount Tax,
    [property: JsonPropertyName("gross")] DualAmount Gross,
    [property: JsonPropertyName("order")] EntityRef? Order);

/// <summary>
/// Items carries one page of quotes, returned together with its Page value.
/// </summary>
public sealed record QuoteList(
    [property: JsonPropertyName("items")] IReadOnlyList<Quote> Items,
    [property: JsonPropertyName("page")] Page Page);

/// <summary>
/// The end field's name marks the period as half-open, so adjacent rows can share a boundary value.
/// </summary>
public sealed record OrderSummaryRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<Quaberia.Insights.Contracts.Documents.DimensionValue> Dimensions,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("base_currency")] string BaseCurrency,
    [property: JsonPropertyName("order_count")] int OrderCount,
    [property: JsonPropertyName("net_booked")] DualAmount NetBooked,
    [property: JsonPropertyName("tax_booked")] DualAmount TaxBooked,
    [property: JsonPropertyName("gross_booked")] DualAmount GrossBooked);

/// <summary>
/// Has the same paging shape as QuoteList, with summary rows in place of quotes.
/// </summary>
public sealed record OrderSummaryList(
    [property: JsonPropertyName("rows")] IReadOnlyList<OrderSummaryRow> Rows,
    [property: JsonPropertyName("page")] Page Page);
