using System.Text.Json;

namespace Quaberia.Insights.Connectors.Sdk.SalesOrders;

/// <summary>
/// The real-data-source counterpart of <see cref="InMemorySalesOrdersReader"/>.
/// Drains the database-backed <see cref="ISalesOrdersDataSource"/> enumeration
/// into the eager lists this interface has always returned, satisfying the direct
/// read surface from the actual connected ERP data.
/// </summary>
public sealed class LiveSalesOrdersProjectionReader : ISalesOrdersProjectionReader
{
    private readonly ISalesOrdersDataSource _source;

    public LiveSalesOrdersProjectionReader(ISalesOrdersDataSource source)
    {
        _source = source;
    }

    /// <summary>
    /// Passing watermarkUtc: null reads every sales order. The whole enumeration is buffered in memory
    /// before returning, and an empty source gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SalesOrderProjection>> GetSalesOrdersAsync(CancellationToken ct)
    {
        var rows = new List<SalesOrderProjection>();
        await foreach (var row in _source.GetSalesOrdersModifiedSinceAsync(watermarkUtc: null, ct))
        {
            rows.Add(row);
        }

        return rows;
    }

    public async Task<IReadOnlyList<SalesOrderLineProjection>> GetSalesOrderLinesAsync(CancellationToken ct)
    {
        var rows = new List<SalesOrderLineProjection>();
        await foreach (var row in _source.GetSalesOrderLinesModifiedSinceAsync(watermarkUtc: null, ct))
        {
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// The watermarkUtc: null read returns every quote; those dated in [from, toExclusive) are
    /// buffered into one list before it is returned.
    /// </summary>
    public async Task<IReadOnlyList<QuoteProjection>> GetQuotesAsync(
        DateOnly? from, DateOnly? toExclusive, CancellationToken ct)
    {
        var rows = new List<QuoteProjection>();
        await foreach (var row in _source.GetQuotesModifiedSinceAsync(watermarkUtc: null, ct))
        {
            if (ReferencePaging.InWindow(row.QuoteDate, from, toExclusive))
            {
                rows.Add(row);
            }
        }

        return rows;
    }
}
