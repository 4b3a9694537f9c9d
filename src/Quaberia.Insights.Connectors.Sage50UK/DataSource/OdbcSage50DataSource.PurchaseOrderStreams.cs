using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    /// <summary>
    /// Purchase-order lines changed after the watermark. When neither the order headers nor the
    /// order items report a change since then, nothing is read.
    /// </summary>
    public async IAsyncEnumerable<PurchaseOrderLineProjection> ReadPurchaseOrderLinesAsync(
        DateTime? watermarkUtc, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Both tables are checked because a line can change without its header changing. If
        // neither reports a change, the stream ends empty.
        if (!await AnyModifiedSinceAsync(watermarkUtc, ct, ["PURCHASE_ORDER", "POP_ITEM"]))
            yield break;

        var orders = await FetchPurchaseOrdersAsync(ct);
        // Lines are fetched against the already loaded orders rather than read on their own.
        var lines = await FetchPurchaseOrderLinesAsync(orders, ct);
        foreach (var line in lines)
        {
            // Only lines strictly newer than the watermark pass; a line stamped exactly at the
            // watermark is skipped, so a caller that stores the last UpdatedUtc as its next
            // watermark does not get that line again.
            if (watermarkUtc.HasValue && !(line.UpdatedUtc > watermarkUtc))
                continue;
            yield return line;
        }
    }

    /// <summary>
    /// Purchase orders changed after the watermark. When the order headers report no change since
    /// then, nothing is read.
    /// </summary>
    public async IAsyncEnumerable<PurchaseOrderProjection> ReadPurchaseOrdersAsync(
        DateTime? watermarkUtc, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        if (!await AnyModifiedSinceAsync(watermarkUtc, ct, ["PURCHASE_ORDER"]))
            yield break;

        var orders = await FetchPurchaseOrdersAsync(ct);
        foreach (var order in orders)
        {
            // A null watermark returns every order.
            if (watermarkUtc.HasValue && !(order.UpdatedUtc > watermarkUtc))
                continue;
            yield return order;
        }
    }
}
