namespace Quaberia.Insights.Connectors.Sdk.Catalog;

/// <summary>
/// Reads the current catalog projection through the same data-source port used
/// by projection synchronization. Live tools therefore query the source system
/// directly instead of calling another plugin or maintaining a second snapshot.
/// </summary>
public sealed class LiveCatalogProjectionReader : ICatalogProjectionReader
{
    private readonly ICatalogDataSource source;

    public LiveCatalogProjectionReader(ICatalogDataSource source)
    {
        this.source = source;
    }

    public async Task<IReadOnlyList<ProductProjection>> GetProductsAsync(CancellationToken ct)
    {
        var rows = new List<ProductProjection>();
        // A null since means no lower bound: every call reads the whole current catalog from the
        // source.
        await foreach (var row in source.GetProductsModifiedSinceAsync(null, ct))
        {
            rows.Add(row);
        }
        return rows;
    }

    public async Task<IReadOnlyList<PriceProjection>> GetPricesAsync(CancellationToken ct)
    {
        var rows = new List<PriceProjection>();
        // Prices are read unfiltered as well; callers filter and page in memory.
        await foreach (var row in source.GetPricesModifiedSinceAsync(null, ct))
        {
            rows.Add(row);
        }
        return rows;
    }
}
