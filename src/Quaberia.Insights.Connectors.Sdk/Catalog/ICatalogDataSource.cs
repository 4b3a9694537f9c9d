using Quaberia.Insights.Connectors.Sdk.Documents;

namespace Quaberia.Insights.Connectors.Sdk.Catalog;

// The per-connector backend counterpart to the vendor's plugin query handler — direct vendor SQL, no agent
// lane. What the real extraction SQL for outgoing price changes and prices plugs into; the transport tests use
// an in-memory mock. "Full refresh" is just a null watermark — same code path.
public interface ICatalogDataSource
{
    /// <summary>
    /// A null watermark means a full refresh; any other value returns only records modified after
    /// it.
    /// </summary>
    IAsyncEnumerable<ProductProjection> GetProductsModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
    /// <summary>
    /// Price changes follow the same watermark rule as products but advance on their own cursor.
    /// </summary>
    IAsyncEnumerable<PriceProjection> GetPricesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
}
