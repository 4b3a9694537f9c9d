namespace Quaberia.Insights.Connectors.Sdk.SalesOrders;

// The per-connector backend counterpart to the vendor's purchase-orders/sales-orders/quotations plugin query
// handler directives — direct vendor SQL, no agent lane. Sales-order fulfillment_percent is not read;
// no third type is observed. Range filters applied by the caller (SQL_IdSalesOrder/SQL_IdQuotation) — null =
// no range restriction (agent-bootstrap path).
public interface ISalesOrdersDataSource
{
    /// <summary>
    /// A null watermark returns all sales orders, with no restriction on range.
    /// </summary>
    IAsyncEnumerable<SalesOrderProjection> GetSalesOrdersModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
    /// <summary>
    /// Lines stream apart from their orders and have to be joined by the consumer.
    /// </summary>
    IAsyncEnumerable<SalesOrderLineProjection> GetSalesOrderLinesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
    /// <summary>
    /// Quotes use the same watermark rule, with a null value returning every quote.
    /// </summary>
    IAsyncEnumerable<QuoteProjection> GetQuotesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct);
}
