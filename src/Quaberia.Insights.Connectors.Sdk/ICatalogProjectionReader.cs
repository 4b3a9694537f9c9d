using Quaberia.Insights.Connectors.Sdk.Catalog;

namespace Quaberia.Insights.Connectors.Sdk;

// Consumers resolve the right reader via IProjectionStore / ICompanyConnectionPicker and never branch on the
// concrete connector type; both connectors implement the same transport.
public interface ICatalogProjectionReader
{
    /// <summary>
    /// Returns the whole stored product set with no filter or paging.
    /// </summary>
    Task<IReadOnlyList<ProductProjection>> GetProductsAsync(CancellationToken ct);
    /// <summary>
    /// Prices are read separately from products, so callers join them by product themselves.
    /// </summary>
    Task<IReadOnlyList<PriceProjection>> GetPricesAsync(CancellationToken ct);
}
