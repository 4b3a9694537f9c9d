using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>
/// Unified procurement goods-receipt projection.
/// </summary>
public sealed record GoodsReceipt(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("purchase_order")] EntityRef PurchaseOrder,
    [property: JsonPropertyName("supplier")] EntityRef Supplier,
    [property: JsonPropertyName("warehouse")] EntityRef Warehouse,
    [property: JsonPropertyName("received_at")] DateTime ReceivedAt,
    [property: JsonPropertyName("received_date")] string ReceivedDate,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source_status")] string SourceStatus);

/// <summary>
/// List wrapper for unified procurement goods receipts.
/// </summary>
public sealed record GoodsReceiptList(
    [property: JsonPropertyName("items")] IReadOnlyList<GoodsReceipt> Items,
    [property: JsonPropertyName("page")] Page Page);
