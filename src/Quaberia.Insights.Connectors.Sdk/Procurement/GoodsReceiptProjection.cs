namespace Quaberia.Insights.Connectors.Sdk.Procurement;

/// <summary>
/// Tabular shape of a goods receipt against a purchase order, with a supplier, a warehouse,
/// the receipt status, and its lines.
/// </summary>
public sealed record GoodsReceiptProjection(
    string Id,
    string EntityType,
    string SourceId,
    string Number,
    string PurchaseOrderId,
    string PurchaseOrderLabel,
    string SupplierId,
    string SupplierName,
    string WarehouseId,
    string WarehouseLabel,
    DateTime ReceivedAt,
    DateOnly ReceivedDate,
    string Status,
    string SourceStatus,
    IReadOnlyList<GoodsReceiptLineProjection> Lines,
    DateTime? UpdatedUtc) : ProjectionRecord;
