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
        var bySource = orders.ToDictionary(o => o.SourceId, StringComparer.Ordinal);
        var raw = await QueryAsync(
            ct,
            "SELECT ORDER_NUMBER, ITEM_NUMBER, STOCK_CODE, SERVICE_FLAG, DESCRIPTION, UNIT_OF_SALE, QTY_ORDER, QTY_DELIVERED, FOREIGN_UNIT_PRICE, FOREIGN_NET_AMOUNT, NET_AMOUNT, DUE_DATE, RECORD_MODIFY_DATE FROM POP_ITEM WHERE RECORD_DELETED = 0 ORDER BY ORDER_NUMBER, ITEM_NUMBER",
            r => (
                r.GetInt32(0).ToString(CultureInfo.InvariantCulture),
                ReadInt(r, 1),
                Str(r, 2),
                ReadInt(r, 3) != 0,
                Str(r, 4),
                Str(r, 5),
                Num(r, 6),
                Num(r, 7),
                Dec(r, 8),
                Dec(r, 9),
                Dec(r, 10),
                OptionalDate(r, 11),
                r.IsDBNull(12) ? (DateTime?)null : ToUtc(r.GetDateTime(12))));
        var lines = new List<PurchaseOrderLineProjection>();
        // Lines are grouped by order number, and an order not among the given orders is skipped.
        // Within a group, ordinal counts 1, 2, 3 in ITEM_NUMBER order even when item numbers have
        // gaps.
        foreach (var group in raw.GroupBy(i => i.Item1))
        {
            if (!bySource.TryGetValue(group.Key, out var order))
            {
                continue;
            }
            var ordinal = 0;
            foreach (var item in group)
            {
                ordinal++;
                // Service lines carry no stock description, so their description and its unit text
                // are left null. The stock code is passed through either way.
                var description = item.Item4 ? null : item.Item3;
                lines.Add(new PurchaseOrderLineProjection(
                    $"{order.Id}:{item.Item2:0000}", "pop_item", $"{order.SourceId}:{item.Item2}",
                    order.Id, ordinal, description, description is null ? null : item.Item5, item.Item3,
                    item.Item5 ?? item.Item3 ?? "",
                    item.Item7, item.Rest.Item1,
                    order.Status == "cancelled" ? Math.Max(0, item.Item7 - item.Rest.Item1) : 0,
                    item.Item6 ?? "each", item.Rest.Item2, Base(item.Rest.Item2, order.ExchangeRate),
                    item.Rest.Item3, item.Rest.Item4, item.Rest.Item5, Max(item.Rest.Item6, order.UpdatedUtc)));
            }
        }
        return lines;
    }

    public async IAsyncEnumerable<SalesOrderProjection> GetSalesOrdersModifiedSinceAsync(
        DateTime? watermarkUtc, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // All three Modified-since readers reload the full sales order set and filter in memory. A
        // null watermark returns everything. The comparison is strictly after the watermark, so a
        // record stamped exactly at it is not re-sent.
        var (orders, _) = await FetchSalesOrdersAsync(ct);
        foreach (var order in orders.Where(o => watermarkUtc is null || o.UpdatedUtc > watermarkUtc.Value))
        {
            yield return order;
        }
    }

    public async IAsyncEnumerable<SalesOrderLineProjection> GetSalesOrderLinesModifiedSinceAsync(
        DateTime? watermarkUtc, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var (orders, _) = await FetchSalesOrdersAsync(ct);
        // The watermark is applied to the order, not the line. Every line of a changed order is
        // emitted, and lines of unchanged orders are not.
        foreach (var line in orders.Where(o => watermarkUtc is null || o.UpdatedUtc > watermarkUtc.Value)
            .SelectMany(o => o.Lines))
        {
            yield return line;
        }
    }

    public async IAsyncEnumerable<QuoteProjection> GetQuotesModifiedSinceAsync(
        DateTime? watermarkUtc, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var (_, quotes) = await FetchSalesOrdersAsync(ct);
        foreach (var quote in quotes.Where(q => watermarkUtc is null || q.UpdatedUtc > watermarkUtc.Value))
        {
            yield return quote;
        }
    }

    private async Task<(List<SalesOrderProjection> Orders, List<QuoteProjection> Quotes)> FetchSalesOrdersAsync(
        CancellationToken ct)
    {
        var baseCurrency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        var currencies = await GetCurrencyCodesAsync(ct);
        var shipAddresses = await QueryAsync(
            ct,
            "SELECT ORDER_NUMBER, LINE_NUMBER, NAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESS5, POST_CODE, COUNTRY_CODE30 FROM SOP_DELIVERY_ADDRESSES WHERE RECORD_DELETED = 0 ORDER BY ORDER_NUMBER, LINE_NUMBER",
            r => (Order: r.GetInt32(0).ToString(CultureInfo.InvariantCulture), Line: r.GetInt32(1), Name: Str(r, 2), A1: Str(r, 3), A2: Str(r, 4), A3: Str(r, 5), A4: Str(r, 6), A5: Str(r, 7), Post: Str(r, 8), Country: ReadInt(r, 9)));
        // Line 0 in SOP_DELIVERY_ADDRESSES is the order-level delivery address, and lines above 0
        // are per-item addresses keyed by order and item number. When there are duplicates, the
        // first row in query order wins.
        var shipByHead = shipAddresses.Where(a => a.Item2 == 0).GroupBy(a => a.Item1)
            .ToDictionary(g => g.Key, g => g.First());
        var shipByLine = shipAddresses.Where(a => a.Item2 > 0).GroupBy(a => (a.Item1, a.Item2))
            .ToDictionary(g => g.Key, g => g.First());
        var rows = await QueryAsync(
            ct,
            "SELECT ORDER_NUMBER, TYPE_OF_ORDER, QUOTATION_FLAG, ORDER_STATUS, ACCOUNT_REF, ORDER_DATE, REQUIRED_DATE, YOUR_ORDER_NUMBER, CURRENCY_CODE, CURRENCY_RATE, FOREIGN_ORDER_TOTAL, FOREIGN_TOTAL_TAX, ORDER_TOTAL, TOTAL_TAX, COMMENT, RECORD_MODIFY_DATE, TIME_MODIFIED FROM SOP_INVOICE_HEAD WHERE RECORD_DELETED = 0 AND ORDER_STATUS <> 'O' AND TYPE_OF_ORDER = 1 ORDER BY ORDER_NUMBER",
            r =>
            {
                var code = Sage50Currency.Code(r);
                var foreignRate = Dec(r, 9);
                var foreignTotal = Dec(r, 10);
                var foreignTax = Dec(r, 11);
                return (
                    Order: r.GetInt32(0).ToString(CultureInfo.InvariantCulture), Type: ReadInt(r, 1), Quotation: ReadInt(r, 2),
                    Status: Str(r, 3), CustomerRef: Str(r, 4), OrderDate: DateOnly.FromDateTime(r.GetDateTime(5)),
                    ReqDate: OptionalDate(r, 6), Ref: Str(r, 7),
                    Currency: currencies.GetValueOrDefault(code) ?? baseCurrency,
                    Rate: foreignRate > 0 ? foreignRate : 1,
                    FTotal: foreignTotal, FTax: foreignTax, Total: Dec(r, 12), Tax: Dec(r, 13),
                    Comment: Str(r, 14), Modified: r.IsDBNull(15) ? (DateTime?)null : ToUtc(r.GetDateTime(15)),
                    TimeModified: Str(r, 16));
            });
        var lines = await QueryAsync(
            ct,
            "SELECT ORDER_NUMBER, ITEM_NUMBER, STOCK_CODE, SERVICE_FLAG, STOCK_ITEM_DESC, PRODUCT_DESCRIPTION, UNIT_OF_SALE, QTY_ORDERED, QTY_TO_INVOICE, QTY_ON_DESPATCH, FOREIGN_UNIT_PRICE, FOREIGN_NET_AMOUNT, NET_AMOUNT, ITEM_TAX_CODE, FOREIGN_TAX_AMOUNT, TAX_AMOUNT, RECORD_MODIFY_DATE, TIME_MODIFIED FROM SOP_ITEMS WHERE RECORD_DELETED = 0 ORDER BY ORDER_NUMBER, ITEM_NUMBER",
            r => (
                Order: r.GetInt32(0).ToString(CultureInfo.InvariantCulture), Ordinal: ReadInt(r, 1),
                Stock: Str(r, 2), Service: ReadInt(r, 3) != 0,
                Stock0: Str(r, 4), Desc: Str(r, 5), Uom: Str(r, 6),
                Ordered: Num(r, 7), Invoiced: Num(r, 8), Despatched: Num(r, 9),
                FPrice: Dec(r, 10), FNet: Dec(r, 11), Net: Dec(r, 12),
                Tax: Str(r, 13), FTax: Dec(r, 14), TaxV: Dec(r, 15),
                Modified: r.IsDBNull(16) ? (DateTime?)null : ToUtc(r.GetDateTime(16)), Time: Str(r, 17)));
        var linesByOrder = lines.GroupBy(l => l.Order).ToDictionary(g => g.Key, g => g.ToList());
        var orders = new List<SalesOrderProjection>();
        var quotes = new List<QuoteProjection>();
        foreach (var h in rows)
        {
            // QUOTATION_FLAG 1 marks a quotation. Quotations share SOP_INVOICE_HEAD with orders,
            // so the "q:" prefix keeps their ids apart from order ids with the same number.
            var inQuote = h.Quotation == 1;
            var id = inQuote ? "q:" + h.Order : h.Order;
            // A header with no delivery-address row (line 0) gets a default tuple, so the address
            // has null parts and Country 0, which maps to no country code.
            var ship = shipByHead.TryGetValue(h.Order, out var ha) ? ha : default((string Order, int Line, string? Name, string? A1, string? A2, string? A3, string? A4, string? A5, string? Post, int Country));
            if (!inQuote)
            {
                orders.Add(new SalesOrderProjection(
                    id, SourceTables.SopInvoiceHead, h.Order, "c:" + h.CustomerRef,
                    h.Ref, h.OrderDate, h.ReqDate, h.Currency, h.Comment,
                    new Sage50Address(ship.Name, Compose(ship.Name, ship.A1, ship.A2, ship.A3, ship.A4, ship.A5),
                        ship.Post, ship.Country == 0 ? null : Sage50Country.Code(ship.Country)),
                    Base(h.Total, h.Rate),
                    Base(h.Total, h.Rate), "ready_to_invoice", h.Modified, h.TimeModified,
                    (linesByOrder.GetValueOrDefault(h.Order) ?? [])
                        .OrderBy(l => l.Ordinal)
                        .Select(l =>
                        {
                            // The per-line address is looked up by (order, item number) and falls
                            // back to an empty address, not to the header address.
                            var lineShip = shipByLine.TryGetValue((h.Order, l.Ordinal), out var ai) ? ai : default((string Order, int Line, string? Name, string? A1, string? A2, string? A3, string? A4, string? A5, string? Post, int Country));
                            return new SalesOrderLineProjection(
                                $"{id}:{l.Ordinal:0000}", SourceTables.SopItems, $"{h.Order}:{l.Ordinal}", id,
                                l.Ordinal, l.Service ? null : l.Stock0, l.Stock, l.Desc,
                                l.Desc ?? l.Stock ?? "", l.Uom ?? "", l.Ordered, l.Invoiced, l.Despatched,
                                l.Ordered - l.Invoiced, Sage50Tax.SageToComet(l.Tax),
                                Sage50Tax.Rate(l.Tax, l.FPrice, l.Net), Base(l.Net, h.Rate), new SalesOrderMoneyProjection((int)Sage50Currency.Decimals(h.Currency), Sage50Currency.Minor(l.FPrice, h.Currency), Sage50Currency.Minor(l.Net, h.Currency), Sage50Currency.Minor(l.Net, h.Currency), Sage50Currency.Minor(l.TaxV, h.Currency), Sage50Currency.Minor(l.TaxV, h.Currency), Sage50Currency.Minor(l.Net + l.TaxV, h.Currency), Sage50Currency.Minor(l.Net + l.TaxV, h.Currency), Sage50Currency.Minor(l.Net, h.Currency)),
                                new Sage50Address(lineShip.Name, Compose(lineShip.Name, lineShip.A1, lineShip.A2, lineShip.A3, lineShip.A4, lineShip.A5),
                                    lineShip.Post, lineShip.Country == 0 ? null : Sage50Country.Code(lineShip.Country)));
                        }).ToList()));
                continue;
            }
            quotes.Add(new QuoteProjection(
                id, SourceTables.SopInvoiceHead, h.Order, h.Ref, "c:" + h.CustomerRef, null,
                h.OrderDate, h.ReqDate, QuoteStatus(h.Status), h.Status, h.Currency, baseCurrency,
                Sage50Money.Decimal(Sage50Currency.Minor(h.Rate * 1000000, "GBP"), 6), h.FTotal, h.FTax,
                Base(h.Total, h.Rate), Base(h.Tax, h.Rate), null, null, h.Modified));
        }
        return (orders, quotes);
    }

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
        var baseCurrency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        var currencies = await GetCurrencyCodesAsync(ct);
        return [.. (await QueryAsync(
            ct,
            "SELECT INVOICE_NUMBER, ACCOUNT_REF, NAME, INVOICE_DATE, QUOTE_EXPIRY_DATE, QUOTE_STATUS, CURRENCY, FOREIGN_RATE, FOREIGN_INVOICE_NET, INVOICE_NET, FOREIGN_INVOICE_TAX, INVOICE_TAX, RECORD_MODIFY_DATE FROM INVOICE WHERE RECORD_DELETED = 0 AND (INVOICE_TYPE_CODE IN (6, 8, 9) OR INVOICE_OR_CREDIT = 'Quotation') ORDER BY INVOICE_NUMBER",
            r => (
                Order: r.GetInt32(0).ToString(CultureInfo.InvariantCulture), CustomerRef: Str(r, 1) ?? "",
                Name: Str(r, 2), From: DateOnly.FromDateTime(r.GetDateTime(3)), ReqDate: OptionalDate(r, 4),
                Status: Str(r, 5), Code: ReadInt(r, 6), Rate: Num(r, 7), FTotal: Math.Abs(Dec(r, 8)),
                FTax: Math.Abs(Dec(r, 9)), Total: Math.Abs(Dec(r, 10)), Tax: Math.Abs(Dec(r, 11)),
                Modified: r.IsDBNull(12) ? (DateTime?)null : ToUtc(r.GetDateTime(12)))))
            .Select(r => new QuoteProjection(
                "i:" + r.Order, "invoice_quote", r.Order, r.Order, "c:" + r.CustomerRef,
                r.Name, r.From, r.ReqDate, QuoteStatus(r.Status), r.Status,
                currencies.GetValueOrDefault(r.Code) ?? baseCurrency, baseCurrency,
                r.Rate > 0 ? r.Rate : 1, r.FTotal, r.FTax, r.Total, r.Tax, null, null, r.Modified))];
    }

    /// <summary>
    /// A NULL column gives null, and any other value drops its time of day.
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
