/*
 * Streams Sage 50 sales order lines and quotes as projections for incremental sync. Each method
 * first asks AnyModifiedSinceAsync whether its tables changed after the watermark, and stops early
 * if they did not. Lines are read from SOP_ITEM, grouped by order number and matched to the orders
 * returned by GetSalesOrders. They are then filtered on a timestamp that also reflects changes to
 * the parent order. Quotes combine the sales order quotes from GetSalesOrders with invoice quotes,
 * keeping those updated after the watermark.
 */
using System.Data.Odbc;
using System.Runtime.CompilerServices;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

/// <summary>
/// Read-only connector for Sage 50 UK. Queries the company's tables
/// directly through <c>System.Data.Odbc</c>.
/// </summary>
public sealed partial class OdbcSage50DataSource : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    /// <inheritdoc cref="ISalesOrdersDataSource.GetSalesOrderLinesModifiedSinceAsync"/>
    public async IAsyncEnumerable<SalesOrderLineProjection> FetchSalesOrderLinesAsync(DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct, DateTime? toUtcInclusive = null)
    {
        // When neither table shows a change after the watermark, the full read and join are
        // skipped entirely.
        if (!await AnyModifiedSinceAsync(watermarkUtc, ct, new[] { "SALES_ORDER", "SOP_ITEM" }))
        {
            yield break;
        }
        var (orders, _) = await GetSalesOrders(ct);
        // Ordinal keys mean the lookup only matches when the stringified ORDER_NUMBER equals
        // SourceId exactly; ToDictionary throws if two orders share a SourceId.
        var byNumber = orders.ToDictionary(o => o.SourceId, StringComparer.Ordinal);
        var rows = await QueryAsync(ct, "SELECT ORDER_NUMBER, ITEM_NUMBER, STOCK_CODE, DESCRIPTION, QTY_ORDER, QTY_DELIVERED, UNIT_OF_SALE, FOREIGN_UNIT_PRICE, FOREIGN_DISCOUNT_AMOUNT, DISCOUNT_AMOUNT, FOREIGN_NET_AMOUNT, NET_AMOUNT, FOREIGN_TAX_AMOUNT, TAX_AMOUNT, DELIVERY_DATE, DUE_DATE, RECORD_MODIFY_DATE FROM SOP_ITEM WHERE RECORD_DELETED = 0 ORDER BY ORDER_NUMBER, ITEM_NUMBER", (OdbcDataReader reader) =>
        {
            var num = reader.GetInt32(0);
            // Invariant culture gives plain digits, so 1042 becomes "1042" with no group
            // separator.
            var id = num.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var item = ReadInt(reader, 1);
            var stock = Str(reader, 2);
            var desc = Str(reader, 3);
            var qty = Num(reader, 4);
            var delivered = Num(reader, 5);
            var unit = Str(reader, 6);
            var fUnitPrice = Dec(reader, 7);
            var fDiscount = Dec(reader, 8);
            var hDiscount = Dec(reader, 9);
            var fNet = Dec(reader, 10);
            var hNet = Dec(reader, 11);
            var fTax = Dec(reader, 12);
            var hTax = Dec(reader, 13);
            var lineDue = OptionalDate(reader, 14);
            // The line's delivery date is preferred, and the due date is used only when it is
            // null.
            var due = lineDue ?? OptionalDate(reader, 15);
            var modAt = reader.IsDBNull(16) ? (DateTime?)null : ToUtc(reader.GetDateTime(16));
            return (Id: id, Item: item, Stock: stock, Desc: desc, Qty: qty, Delivered: delivered, Unit: unit,
                    FUnitPrice: fUnitPrice, FDiscount: fDiscount, HDiscount: hDiscount,
                    FNet: fNet, HNet: hNet, FTax: fTax, HTax: hTax, Due: due, ModAt: modAt);
        });
        // GroupBy keeps the query's ORDER BY sequence within each group, so lines arrive in
        // ITEM_NUMBER order.
        foreach (var group in rows.GroupBy(r => r.Id))
        {
            if (!byNumber.TryGetValue(group.Key, out var order))
            {
                // Lines whose order is not among the loaded orders are dropped.
                continue;
            }
            // Numbering runs from 1 within each order and advances before the date filter, so
            // skipped lines still use up their numbers and emitted numbers stay stable between
            // runs.
            var lineNo = 0;
            foreach (var r in group)
            {
                ct.ThrowIfCancellationRequested();
                lineNo++;
                // Taking the later of the line and order times re-emits a line when only its order
                // changed. For example, a line changed at 10:00 on an order updated at 12:00
                // passes an 11:00 watermark.
                var lineAt = Max(r.ModAt, order.UpdatedUtc);
                // Because && binds tighter than ||, a line is skipped if it is at or before the
                // watermark, or after the inclusive upper bound.
                if (watermarkUtc.HasValue && lineAt <= watermarkUtc || toUtcInclusive.HasValue && lineAt > toUtcInclusive)
                {
                    continue;
                }
                // The Id pads the item number to four digits (item 7 gives ":0007"), while the
                // source key keeps it unpadded. Cancelled orders report qty minus delivered,
                // floored at zero, so 10 ordered and 4 delivered gives 6. Both discounts become
                // null when the foreign discount is zero.
                yield return new SalesOrderLineProjection(
                    $"{order.Id}:{r.Item:0000}",
                    "sop_item",
                    $"{order.SourceId}:{r.Item}",
                    order.Id,
                    lineNo,
                    r.Stock,
                    r.Stock == null ? null : r.Desc,
                    r.Stock,
                    r.Desc ?? r.Stock ?? "",
                    r.Qty,
                    r.Delivered,
                    order.Status == "cancelled" ? Math.Max(0m, r.Qty - r.Delivered) : 0m,
                    r.Unit ?? "each",
                    r.FUnitPrice,
                    Base(r.FUnitPrice, order.ExchangeRate),
                    r.FDiscount == 0m ? null : r.FDiscount,
                    r.FDiscount == 0m ? null : r.HDiscount,
                    r.FNet,
                    r.HNet,
                    r.FTax,
                    r.HTax,
                    r.Due,
                    null,
                    null,
                    lineAt);
            }
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<QuoteProjection> FetchInvoiceQuotesAsync(DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        if (!await AnyModifiedSinceAsync(watermarkUtc, ct, new[] { "SALES_ORDER", "INVOICE" }))
        {
            yield break;
        }
        var (_, salesOrderQuotes) = await GetSalesOrders(ct);
        // This calls the overload that takes only the token, with no watermark.
        var invoiceQuotes = await FetchInvoiceQuotesAsync(ct);
        foreach (var item in salesOrderQuotes.Concat(invoiceQuotes))
        {
            // The comparison is strict, so an item updated exactly at the watermark is skipped.
            if (watermarkUtc.HasValue && !(item.UpdatedUtc > watermarkUtc))
            {
                continue;
            }
            yield return item;
        }
    }
}
