namespace Quaberia.Insights.Connectors.Sdk.Procurement;

// The per-connector backend counterpart to the vendor's purchase-orders/purchase-order-lines/goods-receipts
// plugin query handler directives — direct vendor SQL, no agent lane. Range filters applied by the caller
// (SQL_IdPurchaseOrder/SQL_IdGoodsReceipt) — null = no range restriction (agent-bootstrap path).
// Per-obligation remaining quantity is not read.
public interface IProcurementDataSource
{
    /// <summary>
    /// A null watermark returns every purchase order; any range filter is applied by the caller.
    /// </summary>
    IAsyncEnumerable<PurchaseOrderProjection> GetPurchaseOrdersModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
    /// <summary>
    /// Lines carry their own watermark independent of their order headers.
    /// </summary>
    IAsyncEnumerable<PurchaseOrderLineProjection> GetPurchaseOrderLinesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
    /// <summary>
    /// Goods receipts stream separately and carry no link to an order in this signature.
    /// </summary>
    IAsyncEnumerable<GoodsReceiptProjection> GetGoodsReceiptsModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
}
