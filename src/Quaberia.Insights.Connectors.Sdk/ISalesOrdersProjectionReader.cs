/*
 * Reads sales orders, their lines and quotes as read-only lists; only the quotes take the nullable
 * from/toExclusive date pair.
 */
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sdk;

public interface ISalesOrdersProjectionReader
{
    Task<IReadOnlyList<SalesOrderProjection>> GetSalesOrdersAsync(CancellationToken ct);
    Task<IReadOnlyList<SalesOrderLineProjection>> GetSalesOrderLinesAsync(CancellationToken ct);
    Task<IReadOnlyList<QuoteProjection>> GetQuotesAsync(DateOnly? from, DateOnly? toExclusive, CancellationToken ct);
}
