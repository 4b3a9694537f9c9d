namespace Quaberia.Insights.Connectors.Sdk.Inventory;

// The per-connector backend counterpart to the vendor's average-cost/stock-ledger/lot SQL — the "B" read
// mode: base currency + on-hand by item (the NetValue source), stock_ledger movements over the mirrored
// document_line header link, product_batch lots. What the real extraction SQL plugs into. The avg_price
// re-derived from NetValue (cost_price = NetValue/Quantity) matched a full-period recompute's avg_price 100%
// across the validation population; stock_ledger row/column shape stays spot-check-only as a residual
// structural risk, no observed mismatch.
// No mtime watermark for any of these (inventory-family tables carry NO system-tracked modified timestamp —
// ModifiedDate on currency/document_line is the MODULE's own edit log, CreatedDate alone on lots/stock
// ledger): every read is a full as-of snapshot, matching the vendor's own lifetime-to-date AVCO read-time
// compute. Positive-only GetStockMovementsAsync and lines_quantity-before-multiplication both behave as the
// vendor's own quantity history does, whose null handling zero-initializes.
public interface IInventoryDataSource
{
    /// <summary>
    /// Base currency is read separately from the stock items it values.
    /// </summary>
    Task<string> GetBaseCurrencyAsync(CancellationToken ct);
    /// <summary>
    /// With no modified timestamp on these tables, every call returns a full current snapshot
    /// rather than a delta.
    /// </summary>
    Task<IReadOnlyList<StockItemProjection>> GetStockItemsAsync(CancellationToken ct);

    /// <summary>Project range [from, toExclusive). Either/both bound null for one-sided.</summary>
    IAsyncEnumerable<StockMovementProjection> GetStockMovementsAsync(DateOnly? from, DateOnly? toExclusive,
        DateTime? modifiedSinceUtc, CancellationToken ct);

    /// <summary>
    /// Lots are likewise always read in full, as there is no watermark to filter on.
    /// </summary>
    Task<IReadOnlyList<LotProjection>> GetLotsAsync(CancellationToken ct);
}
