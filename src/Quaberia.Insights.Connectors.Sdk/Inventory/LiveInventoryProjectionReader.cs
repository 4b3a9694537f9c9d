/*
 * Exposes the inventory data source as a reader that returns fully built lists. Stock items and
 * lots pass straight through to the source, while stock movements are requested by date range
 * only, with no since timestamp.
 */
using System.Runtime.CompilerServices;

namespace Quaberia.Insights.Connectors.Sdk.Inventory;

public sealed class LiveInventoryProjectionReader : IInventoryProjectionReader
{
    private IInventoryDataSource _source;

    public LiveInventoryProjectionReader(IInventoryDataSource source)
    {
        _source = source;
    }

    public Task<IReadOnlyList<StockItemProjection>> GetStockItemsAsync(CancellationToken ct)
    {
        return _source.GetStockItemsAsync(ct);
    }

    /// <summary>
    /// Every streamed row in the range is buffered in memory before the list is returned, so large
    /// ranges cost memory in proportion to their row count.
    /// </summary>
    public async Task<IReadOnlyList<StockMovementProjection>> GetStockMovementsAsync(DateOnly? from, DateOnly? toExclusive, CancellationToken ct)
    {
        List<StockMovementProjection> rows = new List<StockMovementProjection>();
        await foreach (StockMovementProjection row in _source.GetStockMovementsAsync(from, toExclusive, null, ct))
        {
            rows.Add(row);
        }
        return rows;
    }

    public Task<IReadOnlyList<LotProjection>> GetLotsAsync(CancellationToken ct)
    {
        return _source.GetLotsAsync(ct);
    }
}
