namespace Quaberia.Insights.Connectors.Sdk.Procurement;

/// <summary>
/// Connector-local receipt-line shape.
/// </summary>
public sealed record GoodsReceiptLineProjection(
    string PurchaseOrderLineId,
    string ProductId,
    decimal Quantity,
    string Unit);
