using Quaberia.Insights.Connectors.Sdk.Inventory;

namespace Quaberia.Insights.Connectors.Sdk;

// Parallel to ICatalogProjectionReader: consumers resolve the right reader via IProjectionStore (or the
// agent's ICompanyConnectionPicker) and never branch on concrete connector type — the read path is decoupled.
public interface IInventoryProjectionReader
{
    /// <summary>
    /// Stock items come without a filter, a whole snapshot in every call.
    /// </summary>
    Task<IReadOnlyList<StockItemProjection>> GetStockItemsAsync(CancellationToken ct);
    /// <summary>
    /// Range is [from, toExclusive); a null bound leaves that side open, for example from
    /// 2024-01-01 with a null end reads everything after it.
    /// </summary>
    Task<IReadOnlyList<StockMovementProjection>> GetStockMovementsAsync(DateOnly? from, DateOnly? toExclusive, CancellationToken ct);
    Task<IReadOnlyList<LotProjection>> GetLotsAsync(CancellationToken ct);
}
