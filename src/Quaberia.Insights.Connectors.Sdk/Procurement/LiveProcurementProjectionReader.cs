using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk.Procurement;

/// <summary>
/// Connector-local read shape for the live procurement plugin.
/// </summary>
public sealed class LiveProcurementProjectionReader : IProcurementProjectionReader
{
    private readonly IProcurementDataSource source;

    public LiveProcurementProjectionReader(IProcurementDataSource source)
    {
        this.source = source;
    }

    /// <summary>
    /// Each call is a full read with no cursor, materialised into a new list; the whole family is
    /// held in memory.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseOrderProjection>> GetPurchaseOrdersAsync(
        DateOnly? from,
        DateOnly? toExclusive,
        CancellationToken ct)
    {
        var rows = new List<PurchaseOrderProjection>();
        // A null since asks the source for every purchase order, not only recent changes; the
        // [from, toExclusive) range on the order date is applied here.
        await foreach (var row in source.GetPurchaseOrdersModifiedSinceAsync(null, ct))
        {
            if (ReferencePaging.InWindow(row.OrderDate, from, toExclusive))
            {
                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>
    /// Full read of all order lines on every call.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseOrderLineProjection>> GetPurchaseOrderLinesAsync(
        CancellationToken ct)
    {
        var rows = new List<PurchaseOrderLineProjection>();
        await foreach (var row in source.GetPurchaseOrderLinesModifiedSinceAsync(null, ct))
        {
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Full read of all goods receipts on every call.
    /// </summary>
    public async Task<IReadOnlyList<GoodsReceiptProjection>> GetGoodsReceiptsAsync(
        CancellationToken ct)
    {
        var rows = new List<GoodsReceiptProjection>();
        await foreach (var row in source.GetGoodsReceiptsModifiedSinceAsync(null, ct))
        {
            rows.Add(row);
        }

        return rows;
    }
}
