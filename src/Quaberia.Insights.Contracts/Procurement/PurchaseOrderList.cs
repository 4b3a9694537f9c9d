using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>
/// Envelope for <c>GET /refs/procurement/purchase-orders</c>. There is no SalesPerson
/// or other semantic axis in the API for purchase orders, so the shape is just
/// <c>{ items, page }</c>.
/// </summary>
public sealed record PurchaseOrderList(
    [property: JsonPropertyName("items")] IReadOnlyList<PurchaseOrder> Items,
    [property: JsonPropertyName("page")] Page? Page);

/// <summary>
/// Handle on a supplier purchase-order line. UUIDs are per-line ("line UUIDs per
/// order response"), not deterministic on reimport.
/// </summary>
public sealed record PurchaseOrderLine(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("purchase_order")] EntityRef? PurchaseOrder,
    [property: JsonPropertyName("line_number")] int LineNumber,
    [property: JsonPropertyName("product")] EntityRef? Product,
    [property: JsonPropertyName("ordered")] Quantity? Ordered,
    [property: JsonPropertyName("received")] Quantity? Received,
    [property: JsonPropertyName("cancelled")] Quantity? Cancelled,
    [property: JsonPropertyName("unit_price")] DualAmount? UnitPrice,
    [property: JsonPropertyName("net")] DualAmount? Net,
    [property: JsonPropertyName("expected_date")] string? ExpectedDate);
