/*
 * Reads purchase-order lines and invoice-held quotes from a Sage 50 UK database over ODBC and maps
 * each row to an SDK projection record. Purchase-order lines are loaded in one query, grouped by
 * order number and matched to order projections the caller has already built, and each line takes
 * its ids, status, exchange rate and update time from its order. Invoice quotes are mapped after
 * the base currency and the currency code table have been loaded, with the Sage quote status
 * translated through QuoteStatus. The sales-order and quote interface members only forward to
 * other methods of the class.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

/// <summary>ODBC-backed data source for Sage 50 UK.</summary>
public sealed partial class OdbcSage50DataSource : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource,
    IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    private async Task<List<PurchaseOrderLineProjection>> FetchPurchaseOrderLinesAsync(
        IReadOnlyList<PurchaseOrderProjection> orders,
        CancellationToken ct)
    {
        // Keys are the invariant integer strings built from ORDER_NUMBER, so ordinal comparison
        // matches them exactly. Orders sharing a SourceId make ToDictionary throw.
        var bySource = orders.ToDictionary(o => o.SourceId, StringComparer.Ordinal);
        // ORDER BY ITEM_NUMBER sets the row order within each order, and the ordinal counter below
        // relies on that order.
        var raw = await QueryAsync(
            ct,
            "SELECT ORDER_NUMBER, ITEM_NUMBER, STOCK_CODE, SERVICE_FLAG, DESCRIPTION, UNIT_OF_SALE, QTY_ORDER, QTY_DELIVERED, FOREIGN_UNIT_PRICE, FOREIGN_NET_AMOUNT, NET_AMOUNT, DUE_DATE, RECORD_MODIFY_DATE FROM POP_ITEM WHERE RECORD_DELETED = 0 ORDER BY ORDER_NUMBER, ITEM_NUMBER",
            r => (
                Order: r.GetInt32(0).ToString(CultureInfo.InvariantCulture),
                Item: ReadInt(r, 1),
                StockCode: Str(r, 2),
                Service: ReadInt(r, 3) != 0,
                Description: Str(r, 4),
                Unit: Str(r, 5),
                Ordered: Num(r, 6),
                Delivered: Num(r, 7),
                UnitPrice: Dec(r, 8),
                Net: Dec(r, 9),
                NetBase: Dec(r, 10),
                Due: OptionalDate(r, 11),
                Modified: r.IsDBNull(12) ? (DateTime?)null : ToUtc(r.GetDateTime(12))));
        var lines = new List<PurchaseOrderLineProjection>();
        // GroupBy keeps the source row order inside each group, so items stay sorted by
        // ITEM_NUMBER.
        foreach (var group in raw.GroupBy(i => i.Order))
        {
            // Lines whose order is not among the given orders are dropped rather than emitted
            // without a parent.
            if (!bySource.TryGetValue(group.Key, out var order))
            {
                continue;
            }
            // The ordinal restarts for each order and counts only non-deleted rows, so it can
            // differ from ITEM_NUMBER: items 1 and 3 get ordinals 1 and 2.
            var ordinal = 0;
            foreach (var item in group)
            {
                ordinal++;
                // Service lines carry no stock item, so their product id and its label are left
                // null. The stock code is passed through as the SKU either way.
                var productId = item.Service ? null : item.StockCode;
                // The line id pads the item number to four digits (item 7 gives "…:0007"), while
                // the source key uses it unpadded. On cancelled orders the cancelled quantity is
                // ordered minus delivered, floored at zero: 10 ordered and 4 delivered gives 6. On
                // other orders it is 0. The name falls back to the stock code and then to an empty
                // string, and the unit falls back to "each".
                lines.Add(new PurchaseOrderLineProjection(
                    $"{order.Id}:{item.Item:0000}", "pop_item", $"{order.SourceId}:{item.Item}",
                    order.Id, ordinal, productId, productId is null ? null : item.Description, item.StockCode,
                    item.Description ?? item.StockCode ?? "",
                    item.Ordered, item.Delivered,
                    order.Status == "cancelled" ? Math.Max(0, item.Ordered - item.Delivered) : 0,
                    item.Unit ?? "each", item.UnitPrice, Base(item.UnitPrice, order.ExchangeRate),
                    item.Net, item.NetBase, item.Due, Max(item.Modified, order.UpdatedUtc)));
            }
        }
        return lines;
    }

    public IAsyncEnumerable<SalesOrderProjection> GetSalesOrdersModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => StreamSalesOrdersAsync(watermarkUtc, ct);

    public IAsyncEnumerable<SalesOrderLineProjection> GetSalesOrderLinesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => FetchSalesOrderLinesAsync(watermarkUtc, ct);

    /// <summary>Quotes held as sales orders and quotes held as invoices, in one stream.</summary>
    public IAsyncEnumerable<QuoteProjection> GetQuotesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => FetchInvoiceQuotesAsync(watermarkUtc, ct);

    /// <summary>Sage quote status → projection status vocabulary.</summary>
    internal static string QuoteStatus(string? status) => status switch
    {
        "Open" => "sent",
        "Won" => "accepted",
        "Lost" => "rejected",
        "Expired" => "expired",
        null => "unknown",
        _ => "other",
    };

    /// <summary>Quotes held in the INVOICE table; amounts are taken as absolute values.</summary>
    private async Task<List<QuoteProjection>> FetchInvoiceQuotesAsync(CancellationToken ct)
    {
        // When no base currency is found, "GBP" is used.
        var baseCurrency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        var currencies = await GetCurrencyCodesAsync(ct);
        // Rows count as quotes by type code 6, 8 or 9 or by the 'Quotation' marker. Amounts are
        // made absolute so that negatively signed rows still yield positive totals. An unknown
        // currency code falls back to the base currency, and a rate of zero or less becomes 1. Ids
        // carry an "i:" prefix and customer refs a "c:" prefix.
        return [.. (await QueryAsync(
            ct,
            "SELECT INVOICE_NUMBER, ACCOUNT_REF, NAME, INVOICE_DATE, QUOTE_EXPIRY_DATE, QUOTE_STATUS, CURRENCY, FOREIGN_RATE, FOREIGN_INVOICE_NET, INVOICE_NET, FOREIGN_INVOICE_TAX, INVOICE_TAX, RECORD_MODIFY_DATE FROM INVOICE WHERE RECORD_DELETED = 0 AND (INVOICE_TYPE_CODE IN (6, 8, 9) OR INVOICE_OR_CREDIT = 'Quotation') ORDER BY INVOICE_NUMBER",
            r => (
                Order: r.GetInt32(0).ToString(CultureInfo.InvariantCulture), CustomerRef: Str(r, 1) ?? "",
                Name: Str(r, 2), From: DateOnly.FromDateTime(r.GetDateTime(3)), ReqDate: OptionalDate(r, 4),
                Status: Str(r, 5), Code: ReadInt(r, 6), Rate: Num(r, 7), FNet: Math.Abs(Dec(r, 8)),
                Net: Math.Abs(Dec(r, 9)), FTax: Math.Abs(Dec(r, 10)), Tax: Math.Abs(Dec(r, 11)),
                Modified: r.IsDBNull(12) ? (DateTime?)null : ToUtc(r.GetDateTime(12)))))
            .Select(r => new QuoteProjection(
                "i:" + r.Order, "invoice_quote", r.Order, r.Order, "c:" + r.CustomerRef,
                r.Name, r.From, r.ReqDate, QuoteStatus(r.Status), r.Status,
                currencies.GetValueOrDefault(r.Code) ?? baseCurrency, baseCurrency,
                r.Rate > 0 ? r.Rate : 1, r.FNet, r.Net, r.FTax, r.Tax, null, null, r.Modified))];
    }

    /// <summary>
    /// A NULL column gives null. Otherwise only the date part of the value is kept and the time of
    /// day is dropped.
    /// </summary>
    private static DateOnly? OptionalDate(OdbcDataReader reader, int i) =>
        reader.IsDBNull(i) ? (DateOnly?)null : DateOnly.FromDateTime(reader.GetDateTime(i));

    internal sealed record AuditMatch(
        List<int> Headers, decimal Gross, decimal Outstanding, decimal OutstandingBase,
        DateOnly? PostedDate, DateOnly? DueDate, bool AllDeleted, DateTime? ModifiedUtc,
        Amounts? Posted = null);

    /// <summary>Primary currency amounts plus their base-currency equivalents.</summary>
    internal sealed partial record Amounts(decimal Net, decimal NetBase, decimal Tax, decimal TaxBase, decimal Gross, decimal GrossBase);
}
