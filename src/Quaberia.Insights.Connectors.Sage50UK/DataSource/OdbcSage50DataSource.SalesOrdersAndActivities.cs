/*
 * Reads Sage 50 sales orders, quotes and contact history over ODBC and maps the rows to Insights
 * projections. GetSalesOrders first loads the base currency, the currency code table and per-order
 * item counts, then reads every non-deleted SALES_ORDER header and routes each one to either the
 * quote list or the sales order list. GetActivities loads outcome descriptions once and hands them
 * to an ActivityRowMapper, which turns each CONTACT_HISTORY row into an activity. Its row query
 * takes whatever ModifiedSince adds for the watermark.
 */
using System.Data.Odbc;
using System.Globalization;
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
/// The Sage 50 UK data source, reading Sage's own company database (not
/// Insights' store).
/// </summary>
public sealed partial class OdbcSage50DataSource : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    /// <summary>
    /// Reads the whole SALES_ORDER table on every call, with no watermark, and splits it into two
    /// lists in a single pass.
    /// </summary>
    public async Task<(List<SalesOrderProjection> SalesOrders, List<QuoteProjection> Quotes)> GetSalesOrders(CancellationToken ct)
    {
        // The base currency is the reporting currency on every projection. It is also the fallback
        // document currency when an order's currency index has no code.
        var currency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        var codes = await GetCurrencyCodesAsync(ct);
        // Item counts per order: one grouped read for all orders.
        var itemCounts = (await QueryAsync(ct,
                "SELECT ORDER_NUMBER, COUNT(*) FROM SOP_ITEM "
                + "WHERE RECORD_DELETED = 0 GROUP BY ORDER_NUMBER",
                r => (r.GetInt32(0), ReadInt(r, 1))))
            .ToDictionary(c => c.Item1, c => c.Item2);
        // Sorting by ORDER_NUMBER gives both result lists ascending order-number order.
        var headers = await QueryAsync(ct,
            "SELECT ORDER_NUMBER, ORDER_TYPE_CODE, ORDER_OR_QUOTE, ORDER_DATE, DESPATCH_DATE, "
            + "DESPATCH_STATUS, ACCOUNT_REF, NAME, CUST_ORDER_NUMBER, CURRENCY, FOREIGN_RATE, "
            + "FOREIGN_INVOICE_NET, INVOICE_NET, FOREIGN_INVOICE_TAX, INVOICE_TAX, "
            + "FOREIGN_CARR_NET, CARR_NET, FOREIGN_AMOUNT_PREPAID, QUOTE_EXPIRY_DATE, "
            + "QUOTE_STATUS, RECORD_MODIFY_DATE FROM SALES_ORDER WHERE RECORD_DELETED = 0 "
            + "ORDER BY ORDER_NUMBER",
            r => {
                var order = r.GetInt32(0);
                var type = ReadInt(r, 1);
                var orderOrQuote = Str(r, 2);
                var date = DateOnly.FromDateTime(r.GetDateTime(3));
                var despatchDate = OptionalDate(r, 4);
                var despatchStatus = Str(r, 5);
                var account = Str(r, 6) ?? "";
                var name = Str(r, 7);
                var custOrder = Str(r, 8);
                var currencyIndex = ReadInt(r, 9);
                var rate = Num(r, 10);
                var foreignNet = Dec(r, 11);
                var net = Dec(r, 12);
                var foreignTax = Dec(r, 13);
                var tax = Dec(r, 14);
                var foreignCarriage = Dec(r, 15);
                var carriage = Dec(r, 16);
                var foreignPrepaid = Dec(r, 17);
                var expiry = OptionalDate(r, 18);
                var quoteStatus = Str(r, 19);
                // A null modify date stays null, and any other value is converted with ToUtc.
                var modified = r.IsDBNull(20) ? (DateTime?)null : ToUtc(r.GetDateTime(20));
                return (order, type, orderOrQuote, date, despatchDate, despatchStatus, account,
                    name, custOrder, currencyIndex, rate, foreignNet, net, foreignTax,
                    tax, foreignCarriage, carriage, foreignPrepaid, expiry, quoteStatus, modified);
            });
        var salesOrders = new List<SalesOrderProjection>();
        var quotes = new List<QuoteProjection>();
        foreach (var h in headers)
        {
            var externalRef = h.order.ToString(CultureInfo.InvariantCulture);
            // An index missing from codes falls back to the base currency, so a document currency
            // is never null.
            var documentCurrency = codes.GetValueOrDefault(h.currencyIndex) ?? currency;
            // A zero or negative rate becomes 1. For example, FOREIGN_RATE 0 yields fxRate 1m.
            var fxRate = h.rate > 0m ? h.rate : 1m;
            // Parties are keyed "c:" plus the account ref, and an empty ref gives just "c:".
            var party = "c:" + h.account;
            var name = h.name;
            var orderDate = h.date;
            var expectedDate = h.despatchDate;
            // A quotation is Sage's quote record.
            if (h.type == 9 || h.orderOrQuote == "Quotation")
            {
                // The "q:" prefix keeps quote IDs apart from the "so:" IDs of orders with the same
                // number.
                quotes.Add(new QuoteProjection(
                    "q:" + externalRef, "sales_order_quote", externalRef, externalRef, party, name,
                    orderDate, h.expiry, QuoteStatus(h.quoteStatus), h.quoteStatus,
                    documentCurrency, currency, fxRate, h.foreignNet, h.net,
                    h.foreignTax, h.tax, null, null, h.modified));
                continue;
            }
            var status = h.despatchStatus ?? "";
            // The Proforma check runs before the despatch status. A proforma marked "Complete"
            // therefore stays draft and unfulfilled. "Part" and "Complete" must match exactly, any
            // status starting with "Cancel" in any case counts as cancelled, and any other text
            // maps to other/unknown.
            var (state, fulfilment) = (h.orderOrQuote?.Contains("Proforma", StringComparison.OrdinalIgnoreCase) ?? false) ? ("draft", "unfulfilled") : status switch
            {
                "" => ("open", "unfulfilled"),
                "Part" => ("part_fulfilled", "partial"),
                "Complete" => ("fulfilled", "fulfilled"),
                _ when status.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase) => ("cancelled", "unfulfilled"),
                _ => ("other", "unknown"),
            };
            // The settled amount is foreign net plus foreign carriage, with tax excluded. With net
            // 100 and carriage 10, a prepaid 110 is "paid", 50 is "part_paid", and 0 is "unknown".
            var settled = h.foreignNet + h.foreignCarriage;
            // The status text appends the despatch status after a colon only when one exists. An
            // order with no SOP_ITEM rows gets an item count of 0.
            salesOrders.Add(new SalesOrderProjection(
                "so:" + externalRef, "sales_order", externalRef, externalRef, party, name, orderDate, expectedDate, state,
                status.Length == 0 ? h.orderOrQuote : h.orderOrQuote + ": " + status,
                h.foreignPrepaid <= 0 ? "unknown"
                    : h.foreignPrepaid >= settled ? "paid" : "part_paid", fulfilment, null, documentCurrency, currency, fxRate,
                h.foreignNet, h.net, h.foreignTax, h.tax, h.foreignCarriage, h.carriage,
                itemCounts.GetValueOrDefault(h.order), h.custOrder, h.modified));
        }
        // Both lists are returned even when empty.
        return (salesOrders, quotes);
    }

    // ===== Activities =======================================================
    /// <summary>
    /// Streams CONTACT_HISTORY as activities, with contact outcomes resolved
    /// to their descriptions.
    /// </summary>
    public async IAsyncEnumerable<ActivityProjection> GetActivities(DateTime? watermarkUtc,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Outcome descriptions, keyed one above OUTCOME_TYPE, fetched once for the snapshot.
        var outcomes = (await QueryAsync(ct,
                "SELECT OUTCOME_TYPE, DESCRIPTION FROM CONTACT_HISTORY_CONTACT_OUTCOME WHERE RECORD_DELETED = 0",
                r => (ReadInt(r, 0) + 1, Str(r, 1))))
            .Where(o => o.Item2 != null)
            .ToDictionary(o => o.Item1, o => o.Item2);
        // Outcomes must be set on the mapper before any row is read, since ReadActivity resolves
        // OUTCOME against them.
        var mapper = new ActivityRowMapper { outcomes = outcomes };
        // The full result is awaited before the first activity is yielded. The enumeration
        // therefore streams from rows already in memory, in UNIQUE_ID order.
        foreach (var a in await QueryAsync(ct,
            "SELECT UNIQUE_ID, SAL_PUR, REFN, CONTACT_TYPE, CONTACT_DATE, CONTACT, USERNAME, "
            + "OUTCOME, FOLLOW_UP_DATE, SUBJECT, NOTES1, NOTES2, NOTES3, RECORD_MODIFY_DATE "
            + "FROM CONTACT_HISTORY WHERE RECORD_DELETED = 0" + ModifiedSince(watermarkUtc) + " ORDER BY UNIQUE_ID",
            mapper.ReadActivity))
            yield return a;
    }
}
