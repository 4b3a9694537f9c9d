/*
 * Provides two lazy streams for the Sage 50 data source, one of sales orders and one of stock
 * transactions. The sales order stream first asks whether anything under SALES_ORDER changed since
 * the watermark, then loads the orders and filters them in memory by their update time. The stock
 * movement stream fills a StockMovementContext with a currency and a stock lookup first, then runs
 * one query whose rows that context's ReadMovement turns into projections. Date and modified-since
 * limits are pushed into the SQL rather than applied in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource
{
    public sealed partial class OdbcSage50DataSource :
        ICompanyDataSource,
        IPartiesDataSource,
        ICatalogDataSource,
        IDocumentsDataSource,
        IInventoryDataSource,
        IProcurementDataSource,
        ISalesOrdersDataSource
    {
        /// <summary>
        /// Streams the Sage 50 sales orders. The read is skipped when nothing
        /// under SALES_ORDER has moved since <paramref name="watermarkUtc"/>;
        /// with a watermark only orders updated after it are yielded.
        /// </summary>
        private async IAsyncEnumerable<SalesOrderProjection> StreamSalesOrdersAsync(
            DateTime? watermarkUtc,
            [EnumeratorCancellation] CancellationToken ct)
        {
            if (!await AnyModifiedSinceAsync(watermarkUtc, ct, "SALES_ORDER"))
                yield break; // nothing under SALES_ORDER has moved — skip the read

            // Only the orders half of the result is streamed.
            var (orders, quotes) = await GetSalesOrders(ct);

            foreach (var order in orders)
            {
                if (watermarkUtc != null)
                {
                    var m = order.UpdatedUtc;
                    // The comparison is strict, so an order stamped exactly at the watermark is
                    // dropped, and an order with no update time is dropped whenever a watermark is
                    // given.
                    if (m == null || m <= watermarkUtc) continue;
                }

                yield return order;
            }
        }

        /// <summary>
        /// Streams Sage 50 stock transactions, optionally limited to a date
        /// range (<paramref name="from"/> inclusive, <paramref name="toExclusive"/>
        /// exclusive) and to rows modified since <paramref name="modifiedSinceUtc"/>.
        /// </summary>
        private async IAsyncEnumerable<StockMovementProjection> StreamStockMovementsAsync(
            DateOnly? from,
            DateOnly? toExclusive,
            DateTime? modifiedSinceUtc,
            [EnumeratorCancellation] CancellationToken ct)
        {
            // The context is filled in before ReadMovement is handed to the query.
            var context = new StockMovementContext();
            // Falls back to GBP when no base currency is found.
            context.currency = await GetBaseCurrencyAsync(ct) ?? "GBP";

            // Codes are trimmed so they can be used as keys, and a missing unit of sale becomes
            // "each".
            var items = await QueryAsync<(string, string, string)>(ct,
                "SELECT STOCK_CODE, DESCRIPTION, UNIT_OF_SALE FROM STOCK WHERE RECORD_DELETED = 0",
                static reader => (reader.GetString(0).Trim(), Str(reader, 1), Str(reader, 2) ?? "each"));
            // ToDictionary throws if two live stock rows trim to the same code.
            context.items = items.ToDictionary(i => i.Item1, StringComparer.Ordinal);

            // Uses ODBC date literals, so a from value is written as DATE >= {d 'yyyy-MM-dd'}.
            var dateFilter =
                (from.HasValue ? $" AND DATE >= {{d '{from.Value:yyyy-MM-dd}'}}" : "")
                + (toExclusive.HasValue ? $" AND DATE < {{d '{toExclusive.Value:yyyy-MM-dd}'}}" : "");

            // Rows come back in TRAN_NUMBER order.
            var movements = await QueryAsync<StockMovementProjection>(ct,
                "SELECT TRAN_NUMBER, STOCK_CODE, TYPE, DATE, QUANTITY, QTY_USED, COST_PRICE, RECORD_MODIFY_DATE FROM STOCK_TRAN WHERE RECORD_DELETED = 0"
                + dateFilter
                + ModifiedSince(modifiedSinceUtc)
                + " ORDER BY TRAN_NUMBER",
                context.ReadMovement);

            foreach (var movement in movements)
            {
                yield return movement;
            }
        }
    }
}
