/*
 * Reads purchase orders, their lines and goods receipts as read-only lists; only the purchase
 * orders take the nullable from/toExclusive date pair.
 */
using Quaberia.Insights.Connectors.Sdk.Procurement;

namespace Quaberia.Insights.Connectors.Sdk;

public interface IProcurementProjectionReader
{
    Task<IReadOnlyList<PurchaseOrderProjection>> GetPurchaseOrdersAsync(DateOnly? from, DateOnly? toExclusive, CancellationToken ct);
    Task<IReadOnlyList<PurchaseOrderLineProjection>> GetPurchaseOrderLinesAsync(CancellationToken ct);
    Task<IReadOnlyList<GoodsReceiptProjection>> GetGoodsReceiptsAsync(CancellationToken ct);
}
