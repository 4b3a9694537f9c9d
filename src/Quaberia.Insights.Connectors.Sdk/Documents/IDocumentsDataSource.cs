namespace Quaberia.Insights.Connectors.Sdk.Documents;

// The per-connector backend counterparts to the agent plugin query handler's Documents_*/Allocations_*
// directives — direct vendor SQL, no agent lane. What the real extraction SQL plugs into; the transport tests
// use an in-memory mock. "Full refresh" is just a null watermark — same code path.
public interface IDocumentsDataSource
{
    /// <summary>
    /// A null watermark means a full refresh through the same path.
    /// </summary>
    IAsyncEnumerable<DocumentProjection> GetDocumentsModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);

    /// <summary>
    /// Lines use their own watermark, so headers and lines can be out of step between syncs.
    /// </summary>
    IAsyncEnumerable<DocumentLineProjection> GetDocumentLinesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);

    /// <summary>Raw document_allocation_ledger entries, positive ALLOCATION_TYPE values resolved to settlement
    /// direction so documents and the reading in/out allocation traversals agree regardless of sign convention.</summary>
    IAsyncEnumerable<AllocationProjection> GetAllocationsModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
}
