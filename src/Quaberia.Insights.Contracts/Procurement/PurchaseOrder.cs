using System;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>
/// Handle on a supplier purchase order (header). Calendar dates are strings in
/// <c>date</c> format. Money is <see cref="DualAmount"/>, the exchange rate an
/// exact decimal string.
/// <para>
/// <see cref="Currency"/> is not always the base currency. For some orders the
/// order currency (can be USD) differs from <see cref="BaseCurrency"/> (PEN, the
/// primary book). Consumers must read <see cref="Currency"/> as "order currency".
/// </para>
/// </summary>
public sealed record PurchaseOrder(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("supplier")] EntityRef? Supplier,
    [property: JsonPropertyName("order_date")] string? OrderDate,
    [property: JsonPropertyName("expected_date")] string? ExpectedDate,
    [property: JsonPropertyName("warehouse")] EntityRef? Warehouse,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("source_status")] string? SourceStatus,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("base_currency")] string? BaseCurrency,
    [property: JsonPropertyName("exchange_rate")] string? ExchangeRate,
    [property: JsonPropertyName("net")] DualAmount? Net,
    [property: JsonPropertyName("tax")] DualAmount? Tax,
    [property: JsonPropertyName("gross")] DualAmount? Gross,
    [property: JsonPropertyName("line_count")] int? LineCount);
