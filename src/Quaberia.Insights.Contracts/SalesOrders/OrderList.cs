using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.SalesOrders;

// Sales-order IO shapes. List wrappers carry an `items` + `page` envelope.

/// <summary>Paginated sales-order listing.</summary>
public sealed record OrderList(
    [property: JsonPropertyName("items")] IReadOnlyList<Order> Items,
    [property: JsonPropertyName("page")] Page Page);

/// <summary>Paginated order-line listing.</summary>
public sealed record OrderLineList(
    [property: JsonPropertyName("items")] IReadOnlyList<OrderLine> Items,
    [property: JsonPropertyName("page")] Page Page);

/// <summary>One order line: a quantity/pricing component of its parent order.</summary>
public sealed record OrderLine(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("order")] EntityRef Order,
    [property: JsonPropertyName("line_number")] int LineNumber,
    [property: JsonPropertyName("product")] EntityRef? Product,
    [property: JsonPropertyName("sku")] string? Sku,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("ordered")] Quantity? Ordered,
    [property: JsonPropertyName("fulfilled")] Quantity? Fulfilled,
    [property: JsonPropertyName("cancelled")] Quantity? Cancelled,
    [property: JsonPropertyName("unit_price")] DualAmount? UnitPrice,
    [property: JsonPropertyName("discount")] DualAmount? Discount,
    [property: JsonPropertyName("net")] DualAmount? Net,
    [property: JsonPropertyName("tax")] DualAmount? Tax,
    [property: JsonPropertyName("expected_date")] string? ExpectedDate);
