using Quaberia.Insights.Connectors.Sdk.Documents;

namespace Quaberia.Insights.Connectors.Sdk;

// Parallel to ICatalogProjectionReader: purchase + sales invoices/credit notes/orders, document lines, and
// open-item allocations (document_allocation — Paid/Due + StockOnHand FIFO consumption). direction "payable"
// | "receivable", symmetric. Header totals are the data agent write side's own signed amounts (they divide by the
// company base currency's DecimalPlaces; there's no line-derived currency table to read back, unlike catalog)
// plus a settlement-status triple carried additively from the `document_settlement` control table.
public interface IDocumentsProjectionReader
{
    /// <summary>
    /// direction takes "payable" or "receivable", and the hint narrows which document headers are
    /// returned.
    /// </summary>
    Task<IReadOnlyList<DocumentProjection>> GetDocumentsAsync(string direction, DocumentFilterHint hint, CancellationToken ct);
    /// <summary>
    /// Lines are fetched for an explicit set of document ids, so callers usually read headers first
    /// and then pass the ids they need.
    /// </summary>
    Task<IReadOnlyList<DocumentLineProjection>> GetLinesAsync(string direction, IReadOnlyList<string> documentIds, CancellationToken ct);
    /// <summary>
    /// Allocations use the same direction and hint as documents, so one filter scopes both reads
    /// consistently.
    /// </summary>
    Task<IReadOnlyList<AllocationProjection>> GetAllocationsAsync(string direction, DocumentFilterHint hint, CancellationToken ct);
}
