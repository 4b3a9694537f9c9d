namespace Quaberia.Insights.Connectors.Sdk.Inventory;

// The per-connector backend counterpart to the vendor's AverageCostFetch/StockLedgerRecordsFetch/lot SQL — the
// "B" read mode (goal 43, MethodologySecondReference.md V19): base currency + on-hand by item (the NetValue
// source), stock_ledger movements over the mirrored document_line header link, product_batch lots. What the
// real extraction SQL (glue.md + the port-back notepad, CLAUDE.md's ruling-5 observe-and-parse) plugs into; in
// v1.7 the quarantined ProofSqlClient.cs was dropped wholesale. Spot-check STATUS quick ref (CLAUDE.md): round
// 4's avg_price divergence RESOLVED — NetValue re-derivation (cost_price = NetValue/Quantity) matched a
// full-period recompute's avg_price 100% across the validation population; stock_ledger row/column shape
// stays spot-check-only as a residual structural risk, no observed mismatch.
// No mtime watermark for any of these (goal "connector — wire, browser.md"'s resolved mechanism, confirmed by a
// whole-of-vendor schema grep: inventory-family tables carry NO system-tracked modified timestamp — ModifiedDate
// on currency/document_line is the MODULE's own edit log (drift class, Company::eventLog), CreatedDate alone on
// lots/stock ledger): every read is a full as-of snapshot, matching the vendor's own lifetime-to-date AVCO
// read-time compute. Positive-only GetStockMovementsAsync, lines_quantity-before-multiplication — both
// functional-identical (shared code between the TransactionLine.fetchList and TreeNode.fetchQuantityHistory
// overloads; Quantity::sumQuantities' null handling zero-initializes) but only exhaustively validated before
// this change.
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

    /// <summary>Project range [from, toExclusive). Either/both bound null for one-sided. See
    /// CatalogProjectionDataSource.cs's doc for the shared-signature dimension choice — empty for this connector,
    /// not implemented investigation.</summary>
    IAsyncEnumerable<StockMovementProjection> GetStockMovementsAsync(DateOnly? from, DateOnly? toExclusive,
        DateTime? modifiedSinceUtc, CancellationToken ct);

    /// <summary>
    /// Lots are likewise always read in full, as there is no watermark to filter on.
    /// </summary>
    Task<IReadOnlyList<LotProjection>> GetLotsAsync(CancellationToken ct);
}
