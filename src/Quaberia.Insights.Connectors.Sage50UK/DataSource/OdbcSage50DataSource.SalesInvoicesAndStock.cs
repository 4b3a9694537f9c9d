/*
 * Builds receivable invoice and credit-note projections from INVOICE and INVOICE_ITEM, and matches
 * each header against audit-trail entries passed in by the caller to set its status, settled date,
 * outstanding balance and reported amounts. It also projects stock items, hands stock movements to
 * a streamer, maps movement codes, and reads supplier names and purchase splits. DocumentStatus
 * picks a status, and Settled tests it together with the audit match. DocumentOutstanding and
 * HeaderAmounts both call Settled, so a change in status logic also changes balances and amounts.
 * Deleted rows are excluded from every invoice, stock and supplier query here; audit splits are
 * filtered only by type.
 */
using System.Data.Odbc;
using System.Globalization;
using System.Text;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    /// <summary>
    /// The audit dictionary must be keyed exactly as the lookup below builds keys: "SI" or "SC",
    /// the account string as read here, and the invoice number as invariant text.
    /// </summary>
    private async Task<List<DocumentProjection>> FetchDocumentsAsync(Dictionary<(string Type, string Account, string Ref), AuditMatch> audit, CancellationToken ct)
    {
        var baseCurrency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        var currencies = await GetCurrencyCodesAsync(ct);
        // GROUP BY makes each invoice number appear once, so ToDictionary cannot meet a duplicate
        // key; invoices with no live items are absent and later count as zero lines.
        var lineCounts = (await QueryAsync(ct, "SELECT INVOICE_NUMBER, COUNT(*) FROM INVOICE_ITEM WHERE RECORD_DELETED = 0 GROUP BY INVOICE_NUMBER", reader => (Number: reader.GetInt32(0), Count: ReadInt(reader, 1))))
            .ToDictionary(counted => counted.Number, counted => counted.Count);
        // CARR_NET, the carriage inside the net amount, rides along for the
        // carriage line item.
        var headers = await QueryAsync(ct, "SELECT INVOICE_NUMBER, INVOICE_TYPE_CODE, INVOICE_OR_CREDIT, POSTED_CODE, QUOTE_STATUS, ACCOUNT_REF, NAME, INVOICE_DATE, PAYMENT_DUE_DATE, ORDER_NUMBER, CURRENCY, FOREIGN_RATE, FOREIGN_INVOICE_NET, INVOICE_NET, FOREIGN_INVOICE_TAX, INVOICE_TAX, FOREIGN_INVOICE_GROSS, INVOICE_GROSS, RECORD_MODIFY_DATE, CARR_NET FROM INVOICE WHERE RECORD_DELETED = 0 ORDER BY INVOICE_NUMBER", reader =>
        {
            var number = reader.GetInt32(0);
            var typeCode = ReadInt(reader, 1);
            var kind = Str(reader, 2);
            var posted = ReadInt(reader, 3) != 0;
            var quoteStatus = Str(reader, 4);
            // A missing account becomes an empty string so the audit key and the "c:" party id can
            // still be built.
            var account = Str(reader, 5) ?? "";
            var name = Str(reader, 6);
            var invoiceDate = DateOnly.FromDateTime(reader.GetDateTime(7));
            var dueDate = reader.IsDBNull(8) ? (DateOnly?)null : DateOnly.FromDateTime(reader.GetDateTime(8));
            var orderNumber = Str(reader, 9);
            var currency = ReadInt(reader, 10);
            var rate = Num(reader, 11);
            // Absolute values keep every figure positive whatever sign the table holds; credit
            // versus invoice is carried by the credit flag instead. The columns without FOREIGN_
            // are the base-currency figures.
            var invoice = new Amounts(Math.Abs(Dec(reader, 12)), Math.Abs(Dec(reader, 13)), Math.Abs(Dec(reader, 14)), Math.Abs(Dec(reader, 15)), Math.Abs(Dec(reader, 16)), Math.Abs(Dec(reader, 17)));
            var modifiedUtc = reader.IsDBNull(18) ? (DateTime?)null : ToUtc(reader.GetDateTime(18));
            // Only a non-zero CARR_NET counts as a carriage line.
            var carriage = Dec(reader, 19) != 0m;
            return (Number: number, TypeCode: typeCode, Kind: kind, Posted: posted, QuoteStatus: quoteStatus, Account: account, Name: name, InvoiceDate: invoiceDate, DueDate: dueDate, OrderNumber: orderNumber, Currency: currency, Rate: rate, Invoice: invoice, ModifiedUtc: modifiedUtc, Carriage: carriage);
        });
        var documents = new List<DocumentProjection>(headers.Count);
        foreach (var header in headers)
        {
            var reference = header.Number.ToString(CultureInfo.InvariantCulture);
            // This flag chooses both the "SC"/"SI" audit key and the "credit_note"/"invoice"
            // document type.
            var credit = header.TypeCode is 3 or 4 || header.Kind == "Credit Note";
            // With no audit entry, match stays null, which DocumentStatus reports as plain posted.
            audit.TryGetValue((credit ? "SC" : "SI", header.Account, reference), out var match);
            var (status, reason) = DocumentStatus(header.TypeCode, header.Kind, header.Posted, header.QuoteStatus, match);
            var settled = Settled(status, match);
            var (outstanding, outstandingBase) = DocumentOutstanding(status, match, header.Invoice.Gross, header.Invoice.GrossBase);
            var (posting, audited) = HeaderAmounts(status, match, header.Invoice);
            // A missing rate, read as 0, or a negative rate falls back to 1.
            var rate = header.Rate > 0m ? header.Rate : 1m;
            // For example, 3 live item rows plus a non-zero CARR_NET give 4 lines.
            var lines = (lineCounts.GetValueOrDefault(header.Number)) + (header.Carriage ? 1 : 0);
            // The due date falls back to the audit's due date, and a posted date is given only
            // when the document is settled. An unknown currency code falls back to the base
            // currency, and the modified time is the later of header and audit.
            documents.Add(new DocumentProjection($"i:{reference}", "invoice", reference, "receivable", reference, "c:" + header.Account, header.Name, credit ? "credit_note" : "invoice", header.InvoiceDate, header.DueDate ?? match?.DueDate, settled ? match!.PostedDate : null, status, reason, currencies.GetValueOrDefault(header.Currency) ?? baseCurrency, baseCurrency, rate, posting.Net, posting.NetBase, posting.Tax, posting.TaxBase, posting.Gross, posting.GrossBase, outstanding, outstandingBase, header.OrderNumber, lines, Max(header.ModifiedUtc, match?.ModifiedUtc), null, audited));
        }
        return documents;
    }

    /// <summary>
    /// Arm order matters: type codes win over posting state, and drafts are decided before any
    /// audit check. Example: type 1, posted, audit Outstanding 40 and Gross 100 gives part_paid;
    /// Outstanding 100 or more falls through to posted.
    /// </summary>
    internal static (string Status, string? Reason) DocumentStatus(int typeCode, string? kind, bool posted, string? quoteStatus, AuditMatch? match) => typeCode switch
    {
        5 or 7 or 11 => ("proforma", null),
        6 or 8 or 9 => ("quote", quoteStatus),
        _ when kind == "Quotation" => ("quote", quoteStatus),
        _ when !posted => ("draft", null),
        _ when match is { AllDeleted: true } => ("void", "deleted"),
        _ when match is null => ("posted", null),
        _ when match.Outstanding == 0m => ("paid", null),
        _ when match.Outstanding < match.Gross => ("part_paid", null),
        _ => ("posted", null),
    };

    /// <summary>
    /// A posted document with no audit match is not settled, so its balances come from the invoice
    /// itself.
    /// </summary>
    private static bool Settled(string status, AuditMatch? match) => status is "posted" or "part_paid" or "paid" && match is not null;

    /// <summary>
    /// For example, a quote grossing 120 reports 120 outstanding, and a void document reports 0.
    /// </summary>
    internal static (decimal Outstanding, decimal OutstandingBase) DocumentOutstanding(string status, AuditMatch? match, decimal gross, decimal grossBase) => Settled(status, match)
        ? (match!.Outstanding, match.OutstandingBase)
        : status == "void" ? (0m, 0m) : (gross, grossBase);

    /// <summary>
    /// Audited is true only when the ledger postings replace the invoice figures; an equal gross
    /// keeps the invoice's own amounts.
    /// </summary>
    internal static (Amounts Posting, bool Audited) HeaderAmounts(string status, AuditMatch? match, Amounts invoice)
    {
        // A settled document's postings are what the ledger holds; the
        // invoice's own figures are the fallback.
        if (Settled(status, match) && match!.Posted is { } posted && posted.Gross != invoice.Gross)
            return (posted, true);
        return (invoice, false);
    }

    /// <summary>
    /// A null value reads as 0; other values go through double before Money.
    /// </summary>
    private static decimal Dec(OdbcDataReader reader, int i) => reader.IsDBNull(i) ? 0m : Money(Convert.ToDouble(reader.GetValue(i), CultureInfo.InvariantCulture));

    /// <summary>
    /// Rounds to 8 decimal places, so rates and quantities keep far more precision than money.
    /// </summary>
    private static decimal Num(OdbcDataReader reader, int i) => reader.IsDBNull(i) ? 0m : Math.Round((decimal)Convert.ToDouble(reader.GetValue(i), CultureInfo.InvariantCulture), 8);

    /// <summary>
    /// A zero rate throws DivideByZeroException; for example, 120 at rate 1.2 becomes Money(100).
    /// </summary>
    private static decimal Base(decimal account, decimal rate) => Money(account / rate);

    /// <summary>
    /// A null means absent rather than earliest; the result is null only when both inputs are null.
    /// </summary>
    private static DateTime? Max(DateTime? a, DateTime? b) => a is null ? b : b is null ? a : a > b ? a : b;

    public async Task<IReadOnlyList<StockItemProjection>> GetStockItemsAsync(CancellationToken ct)
    {
        // Sage carries no per-item cost currency, so valuations are priced in
        // the ledger's currency.
        var currency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        // Supplier names are read once and then looked up for each stock row.
        var suppliers = await SupplierNamesAsync(ct);
        // Items flagged IGNORE_STK_LVL_FLAG are left out along with deleted ones.
        return await QueryAsync(ct, "SELECT STOCK_CODE, DESCRIPTION, UNIT_OF_SALE, STOCK_CAT_NAME, QTY_IN_STOCK, QTY_ALLOCATED, QTY_ON_ORDER, QTY_REORDER_LEVEL, QTY_REORDER, PURCHASE_REF, AVERAGE_COST_PRICE, RECORD_MODIFY_DATE FROM STOCK WHERE RECORD_DELETED = 0 AND IGNORE_STK_LVL_FLAG = 0 ORDER BY STOCK_CODE", reader =>
        {
            var code = reader.GetString(0).Trim();
            var onHand = Num(reader, 4);
            var supplierRef = Str(reader, 9);
            // The description falls back to the code and the unit to "each", and the supplier name
            // is null when the ref is unknown. Valuation example: 10 on hand at an average cost of
            // 2.5 gives Money(25).
            return new StockItemProjection($"{code}", "stock", code, code, Str(reader, 1) ?? code, Str(reader, 2) ?? "each", Str(reader, 3), null, null,
                onHand, Num(reader, 5), Num(reader, 6), Num(reader, 7), Num(reader, 8),
                supplierRef is null ? null : "s:" + supplierRef, supplierRef is null ? null : suppliers.GetValueOrDefault(supplierRef),
                Money(onHand * Num(reader, 10)), "weighted_average", currency,
                reader.IsDBNull(11) ? (DateTime?)null : ToUtc(reader.GetDateTime(11)));
        });
    }

    /// <summary>
    /// The date and modified-since filters are passed through unchanged.
    /// </summary>
    public IAsyncEnumerable<StockMovementProjection> GetStockMovementsAsync(DateOnly? from, DateOnly? toExclusive, DateTime? modifiedSinceUtc, CancellationToken ct)
        => StreamStockMovementsAsync(from, toExclusive, modifiedSinceUtc, ct);

    /// <summary>
    /// The method is not async, so the exception is thrown at call time rather than through a
    /// returned task.
    /// </summary>
    public Task<IReadOnlyList<LotProjection>> GetLotsAsync(CancellationToken ct) => throw new PluginQueryException("query_not_supported", "Sage 50 does not record stock lots.");

    /// <summary>
    /// Any code not listed, including one with stray spaces, maps to "other".
    /// </summary>
    internal static string MovementType(string type) => type switch
    {
        "GI" => "receipt",
        "GO" => "issue",
        "GR" => "return",
        "AI" or "AO" or "DI" or "DO" or "WO" => "adjustment",
        "MI" or "MO" => "production",
        _ => "other",
    };

    /// <summary>
    /// Refs are trimmed and compared ordinally; two refs equal after trimming would make
    /// ToDictionary throw ArgumentException.
    /// </summary>
    private async Task<Dictionary<string, string>> SupplierNamesAsync(CancellationToken ct) =>
        (await QueryAsync(ct, "SELECT ACCOUNT_REF, NAME FROM PURCHASE_LEDGER WHERE RECORD_DELETED = 0", reader => (Ref: reader.GetString(0).Trim(), Name: Str(reader, 1))))
        .ToDictionary(s => s.Ref, s => s.Name, StringComparer.Ordinal);

    /// <summary>
    /// Reads the audit trail's nominal splits of purchase invoices and
    /// purchase credits.
    /// </summary>
    private async Task<List<PurchaseSplit>> FetchPurchaseSplitsAsync(CancellationToken ct) => (await QueryAsync(ct, "SELECT SPLIT_NUMBER, HEADER_NUMBER, NOMINAL_CODE, DETAILS, DEPT_NUMBER, DEPT_NAME, TAX_CODE, FOREIGN_NET_AMOUNT, NET_AMOUNT, FOREIGN_TAX_AMOUNT, TAX_AMOUNT, RECORD_MODIFY_DATE FROM AUDIT_SPLIT WHERE TYPE = 'PI' OR TYPE = 'PC' ORDER BY HEADER_NUMBER, SPLIT_NUMBER", reader => new PurchaseSplit(
        reader.GetInt32(0), reader.GetInt32(1), Str(reader, 2), Str(reader, 3), ReadInt(reader, 4), Str(reader, 5), Str(reader, 6),
        Math.Abs(Dec(reader, 7)), Math.Abs(Dec(reader, 8)), Math.Abs(Dec(reader, 9)), Math.Abs(Dec(reader, 10)),
        reader.IsDBNull(11) ? (DateTime?)null : ToUtc(reader.GetDateTime(11))))).ToList();
}
