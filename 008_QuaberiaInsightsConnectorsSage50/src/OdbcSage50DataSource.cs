using System.Data;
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
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Platform;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource(Sage50Settings settings) : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    // Every query opens a connection of its own; the gate guards the cached base currency.
    private readonly Lock _gate = new();

    private string? _baseCurrency;

    public async Task<string?> GetBaseCurrencyAsync(CancellationToken ct)
    {
        // The lock cannot be held across an await, so the cache is checked here, queried outside
        // the lock, and set under a second lock.
        lock (_gate)
        {
            if (_baseCurrency is not null)
            {
                return _baseCurrency;
            }
        }

        try
        {
            // An empty or blank code is treated as absent; 'GBP' is never assumed.
            string? code = (await QueryAsync(ct, "SELECT CODE FROM CURRENCY WHERE BASE_CURRENCY = 1", r => r.GetString(0).Trim()))
                .FirstOrDefault(c => c.Length > 0);
            if (code is null)
            {
                // A missing code is not cached, so a later call queries again.
                return null;
            }

            lock (_gate)
            {
                // If two calls race, ??= keeps whichever code was stored first, so every caller
                // sees the same value.
                return _baseCurrency ??= code;
            }
        }
        catch (OdbcException)
        {
            // A driver failure is reported as an unknown currency rather than thrown. It is not
            // cached either.
            return null;
        }
    }

    public async Task<CompanyProfileRecord> GetCompanyProfileAsync(CancellationToken ct)
    {
        // First throws when COMPANY has no row, so a profile always needs one.
        IReadOnlyList<(string Name, int Month, string Country)> company = await QueryAsync(ct,
            "SELECT NAME, START_MONTH, COUNTRY_CODE FROM COMPANY",
            r => (Str(r, 0), ReadInt(r, 1), Str(r, 2)));
        (string name, int month, string country) = company.First();

        // Earliest non-deleted audit date, used as the earliest ledger date.
        IReadOnlyList<DateOnly?> dates = await QueryAsync(ct,
            "SELECT MIN(DATE) FROM AUDIT_HEADER WHERE DELETED_FLAG = 0",
            r => r.IsDBNull(0) ? null : (DateOnly?)DateOnly.FromDateTime(r.GetDateTime(0)));
        // MIN over no rows yields a single NULL row, so earliest is null when nothing has been
        // audited.
        DateOnly? earliest = dates.FirstOrDefault();

        string? baseCurrency = await GetBaseCurrencyAsync(ct);
        // GB is the default when COUNTRY_CODE is empty.
        var profile = new CompanyProfile(name, baseCurrency, "Europe/London",
            month is >= 1 and <= 12 ? month : null, month is >= 1 and <= 12 ? 1 : null, country ?? "GB");
        return new CompanyProfileRecord(profile, earliest);
    }

    // --- Parties ---------------------------------------------------------

    public async IAsyncEnumerable<PartyProjection> GetPartiesModifiedSinceAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        const string partySql = @"SELECT REFERENCE, NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5,
                                      POSTCODE, COUNTRY_CODE, PHONE, FAX, EMAIL, EMAIL_2, WEBSITE, COMPANY_NUMBER,
                                      VAT_NUMBER, INACTIVE, RECORD_CREATE_DATE, RECORD_MODIFY_DATE, CUSTOMER, SUPPLIER,
                                      CONTACT_NAME, CURRENCY_CODE, PAY_TERMS, THIRD_PARTY_EXPORT_CODE, IMPORT_ID
                              FROM CUSTOMER_SUPPLIER
                              WHERE DELETED_FLAG = 0";
        foreach (var party in await QueryAsync(ct, partySql + ModifiedSince(watermarkUtc), ReadParty))
        {
            ct.ThrowIfCancellationRequested();
            yield return party;
        }
    }

    public async IAsyncEnumerable<ActivityProjection> GetActivitiesModifiedSinceAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        // Sage 50 keeps one contact-history table per customer, named CONTACT_<party id>.
        IReadOnlyList<string> tables = await QueryAsync(ct,
            "SELECT NAME FROM SYS.SYSTEM_TABLES WHERE NAME LIKE 'CONTACT\\_%' ESCAPE '\\'", r => Str(r, 0));
        foreach (string table in tables)
        {
            // Only a suffix that parses as an integer is accepted. The table name is then rebuilt
            // from that integer, so the generated SQL contains digits only.
            if (!int.TryParse(table["CONTACT_".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            {
                continue; // not a customer history table
            }

            string sql = $"SELECT HOUR, DATE, REASON_CODE, USER_CODE, TIME_TAKEN FROM CONTACT_{id}" +
                         " WHERE DELETED_FLAG = 0" + ModifiedSince(watermarkUtc);
            // Each table's id is passed through so every activity can be tied to its owning party.
            foreach (ActivityProjection activity in await QueryAsync(ct, sql, r => ReadActivity(r, id)))
            {
                ct.ThrowIfCancellationRequested();
                yield return activity;
            }
        }
    }

    /// <summary>
    /// Codes not listed here fall to "other" rather than failing.
    /// </summary>
    internal static string ContactHistoryType(int contactType) => contactType switch
    {
        1 or 2 => "call",
        5 or 8 => "email",
        9 => "meeting",
        _ => "other"
    };

    // --- Catalog ---------------------------------------------------------

    // Currency numbers only mean something to Sage 50, so the price's own currency is carried across
    // as its ISO code; an unknown number, or a row without a three-letter code, is treated as
    // absent rather than guessed at.
    private async Task<IReadOnlyDictionary<int, string>> GetCurrencyCodesAsync(CancellationToken ct)
    {
        try
        {
            // Codes not exactly three characters long are dropped, so an unknown NUMBER is simply
            // absent from the map.
            return (await QueryAsync(ct, "SELECT NUMBER, CODE FROM CURRENCY", r => (ReadInt(r, 0), Str(r, 1))))
                .Where(c => c.Item2 is { Length: 3 })
                .ToDictionary(c => c.Item1, c => c.Item2!);
        }
        catch (OdbcException)
        {
            // If the table cannot be read, prices carry no foreign currency code instead of
            // failing the sync.
            return new Dictionary<int, string>();
        }
    }

    public async IAsyncEnumerable<ProductProjection> GetProductsModifiedSinceAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        const string itemSql = @"SELECT CODE, DESCRIPTION, DESCRIPTION_2, TYPE, COST_TYPE, SALES_TAX_TYPE,
                                     PURCHASE_TAX_TYPE, COST, COST_PRICE_1, UNIT_QTY1, UNIT_DESC1,
                                     STOCK_QTY, STOCK_VALUE, REORDER_LEVEL, DISCONTINUED,
                                     RECORD_CREATE_DATE, RECORD_MODIFY_DATE, VAT_RATE_CODE, DEFAULT_PURCHASE_VAT_RATE_CODE,
                                     COMMODITY_CODE, WEIGHT, VOLUME, STATS1, FILE_ID1, IMPORT_ID
                              FROM STOCK_ITEM
                              WHERE DELETED_FLAG = 0 AND USER_IDENTIFIER_1 NOT LIKE 'KIT%'";
        string sql = itemSql + ModifiedSince(watermarkUtc);

        foreach (ProductProjection projection in await QueryAsync(ct, sql, ReadProduct))
        {
            ct.ThrowIfCancellationRequested();
            yield return projection;
        }
    }

    public async IAsyncEnumerable<PriceProjection> GetPricesModifiedSinceAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        IReadOnlyDictionary<int, string> currencyCodes = await GetCurrencyCodesAsync(ct);
        const string itemSql = @"SELECT CODE, RECORD_CREATE_DATE, RECORD_MODIFY_DATE, SALES_TAX_FLAG,
                                     SALES_TAX_TYPE, SALES_PRICE1, SELL_PRICE_ENTERED, SELL_FOREIGN_PRICE_1,
                                     SELL_CURRENCY_1, SELL_QTY_PRICE1, SELL_QTY_PRICE2, SELL_QTY_PRICE3,
                                     SELL_QTY_PRICE4, SELL_QTY_PRICE5, SELL_QTY_PRICE6, SELL_QTY_PRICE7,
                                     SELL_QTY_PRICE8, SELL_QTY_PRICE9, SELL_QTY_BREAK1, SELL_QTY_BREAK2,
                                     SELL_QTY_BREAK3, SELL_QTY_BREAK4, SELL_QTY_BREAK5, SELL_QTY_BREAK6,
                                     SELL_QTY_BREAK7, SELL_QTY_BREAK8, SELL_QTY_BREAK9
                              FROM STOCK_ITEM
                              WHERE DELETED_FLAG = 0 AND USER_IDENTIFIER_1 NOT LIKE 'KIT%'";
        string sql = itemSql + ModifiedSince(watermarkUtc);

        // The currency map is loaded once and shared by every price row of this call.
        foreach (PriceProjection projection in await QueryAsync(ct, sql, r => ReadPrice(r, currencyCodes)))
        {
            ct.ThrowIfCancellationRequested();
            yield return projection;
        }

        // Prices come from three sources in order: stock items, then alternatives, then
        // cost-counter prices. The watermark applies to the first two only.
        const string altSql = @"SELECT PRODUCT_CODE, TYPE, SELLING_FORMULA, SELLING_PRICE, SELLING_QTY_1,
                                    SELLING_QTY_2, SELLING_QTY_3, SELLING_QTY_4, SELLING_QTY_5,
                                    RECORD_CREATE_DATE, RECORD_MODIFY_DATE
                               FROM STOCK_ALTERNATIVE
                               WHERE 1=1";
        string altWatermark = ModifiedSince(watermarkUtc);
        foreach (PriceProjection? projection in await QueryAsync(ct, altSql + altWatermark, r => ReadAltPrice(r, currencyCodes, null)))
        {
            ct.ThrowIfCancellationRequested();
            // ReadAltPrice returns null for rows it does not turn into a price, and those rows are
            // skipped.
            if (projection is not null)
            {
                yield return projection;
            }
        }

        foreach (PriceProjection projection in await CostCounterPriceProjectionsAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            yield return projection;
        }
    }

    /// <summary>
    /// Unknown type flags map to "other".
    /// </summary>
    internal static string StockItemType(int flag) => flag switch
    {
        0 => "stock",
        1 => "non_stock",
        2 => "service",
        _ => "other"
    };

    // --- Query helpers ---------------------------------------------------

    private static string? Str(OdbcDataReader reader, int i)
    {
        if (reader.IsDBNull(i))
        {
            return null;
        }
        // Blank or whitespace-only values become null, so callers can treat empty text as absent.
        string? value = reader.GetValue(i).ToString()?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// NULL is read as 0, which callers treat as "no value" for months and references.
    /// </summary>
    private static int ReadInt(OdbcDataReader reader, int i) =>
        reader.IsDBNull(i) ? 0 : Convert.ToInt32(reader.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// ODBC calls are synchronous, so the whole query runs on the thread pool. Every row is read
    /// into a list before any caller sees one, and a fresh connection is opened and disposed for
    /// each call.
    /// </summary>
    private async Task<IReadOnlyList<T>> QueryAsync<T>(CancellationToken ct, string sql, Func<OdbcDataReader, T> map) =>
        await Task.Run<IReadOnlyList<T>>(() =>
        {
            using var connection = new OdbcConnection(settings.ToConnectionString());
            connection.Open();
            using OdbcCommand command = connection.CreateCommand();
            command.CommandText = sql;
            using OdbcDataReader reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                // Checked once per row so that cancelling a long read stops the loop between rows.
                ct.ThrowIfCancellationRequested();
                rows.Add(map(reader));
            }
            return rows;
        }, ct).WaitAsync(ct);

    internal static string ModifiedSince(DateTime? watermarkUtc)
    {
        if (!watermarkUtc.HasValue)
        {
            return string.Empty;
        }
        // RECORD_MODIFY_DATE is stored in London local time, so the UTC watermark is converted
        // before comparing. For example, 12:00 UTC in British Summer Time becomes 13:00 local,
        // while in winter it stays 12:00. The comparison is strictly greater-than, so rows stamped
        // exactly at the watermark are not fetched again.
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(watermarkUtc.Value, DateTimeKind.Utc), Zone);
        return " AND RECORD_MODIFY_DATE > {ts '" + local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'}";
    }

    /// <summary>
    /// With no watermark everything counts as changed. Otherwise the check stops at the first table
    /// with a newer row.
    /// </summary>
    private async Task<bool> AnyModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct, params string[] tables)
    {
        if (!watermarkUtc.HasValue)
        {
            return true;
        }
        foreach (string table in tables)
        {
            if ((await QueryAsync(ct, "SELECT COUNT(*) FROM " + table + " WHERE 1=1" + ModifiedSince(watermarkUtc),
                    r => ReadInt(r, 0)))[0] > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Sage 50 writes RECORD_CREATE_DATE and RECORD_MODIFY_DATE in its local (Europe/London)
    /// time.</summary>
    internal static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/London");
    internal static DateTime ToUtc(DateTime local)
    {
        // The kind is cleared because ConvertTimeToUtc with a source zone requires an Unspecified
        // (or matching) kind, and provider values may arrive tagged otherwise.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // skip nonexistent spring-forward 01:00-02:00 local
        if (Zone.IsInvalidTime(local))
        {
            // A spring-forward time such as 01:30 does not exist locally and would throw on
            // conversion. Moving it to 02:30 BST makes it convert to 01:30 UTC. An autumn time
            // that occurs twice is treated by ConvertTimeToUtc as standard time.
            local = local.AddHours(1);
        }
        return TimeZoneInfo.ConvertTimeToUtc(local, Zone);
    }

    /// <summary>
    /// The double is converted to decimal before rounding, so binary fractions are rounded the same
    /// way as decimal amounts.
    /// </summary>
    private static decimal Money(double value) => Money((decimal)value);
    private static decimal Money(decimal value) => MoneyRounding.Round(value);

    // --- Documents / procurement / sales orders ------------------------

    public async IAsyncEnumerable<DocumentProjection> GetDocumentsModifiedSinceAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        Dictionary<(string Type, string Account, string Ref), AuditMatch> audit =
            await FetchSalesAuditAsync(ct);
        const string rawSql = @"SELECT DOC_INVOICE, REF, ACCOUNT_REF, SOP_CREDIT_FLAG, DOC_DATE, GROSS_VALUE,
                                     OUTSTANDING_VALUE, ORDER_VALUE, ORDER_REF, DOC_DELIVERY_CODER_ADDRESS,
                                     CUSTOMER_ADDRESS, DELETED_FLAG, RECORD_MODIFY_DATE, DUE_DATE, GROSS_AMOUNT,
                                     GROSS_AMOUNT_BASE_CURRENCY, OUTSTANDING_AMOUNT_BASE_CURRENCY, INCLUDING_TAX,
                                     NET_AMOUNT, NET_AMOUNT_BASE_CURRENCY, TAX_AMOUNT, TAX_AMOUNT_BASE_CURRENCY,
                                     SETTLEMENT_DISCOUNT_DUE, REFERENCE, PO_NUMBER, INCOTERMS1, INCOTERMS2,
                                     PORT_LOADING, PORT_DISCHARGE, DESTINATION, COUNTRY_OF_ORIGIN,
                                     PROCESS_STATE_FLAG, PROFORMA_POSTED, IMPORT_ID, SHIP_DATE,
                                     SIP_INVOICE_PRINTED, BASE_SETTLEMENT_DISCOUNT_DUE, ORDER_BASE,
                                     EC_SERVICES_CODE, CIS_O_DATA_FORMAT, CIS_EMPLOYEE_CONTRACTOR, NEW_VAT_SCHEME_FLAG,
                                     STATEMENT_DATE, STATEMENT_DONE, UNIQUE_STATEMENT_NUMBER, VAT_POINTING,
                                     POSTPONE_VAT, POSTPONED_VAT_REFERENCE, REMIT_PAY_ADVICE_PRINTED,
                                     ALL_STOCK_DELIVERED, EC_DOCUMENT_TYPE, SUPPLEMENTARY_UNITS, VAT_CASH_TRADER_TYPE
                              FROM SALES_INVOICE
                              WHERE RECORD_MAJOR_TYPE = 1";
        string sql = rawSql + InvoiceScope + ModifiedSince(watermarkUtc);

        IReadOnlyList<DocumentProjection> raw = await QueryAsync(ct, sql,
            r => ReadDocument(r, _baseCurrency ?? "GBP"));
        // With no audit rows at all, every document is passed through. Once any exist, only
        // documents with a matching SI/SC audit entry are returned.
        bool hasAudit = audit.Count > 0;
        foreach (DocumentProjection projection in raw.Select(Sage50Resolve))
        {
            ct.ThrowIfCancellationRequested();
            if (hasAudit && !audit.ContainsKey(AuditKey(projection)))
            {
                continue;
            }
            yield return projection;
        }
    }

    public async IAsyncEnumerable<DocumentLineProjection> GetDocumentLinesModifiedSinceAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        const string rawSql = @"SELECT REFERENCE, LINE_NUMBER, STOCK_CODE, ITEM_DESCRIPTION, UNIT_QUANTITY,
                                     QUANTITY_DESPATCHED, NET_VALUE, TAX_VALUE, PRICE, RECORD_MODIFY_DATE,
                                     NOMINAL_REF, DEPOSIT_FLAG, BUDGET, CIS_ROUTE, TAX_CODE, JOB_REF, DISCOUNT,
                                     QTY_RETURNED, EXTRA_TEXT_1, EXTRA_TEXT_2, UPDATE_PRICE, ALTERNATIVE_UNIT,
                                     CC_DEPT_CODE, OTHER_INFORMATION,
                                     DESCRIPTION_IS_NON_EDITABLE, NEW_EXTRA_TEXT_1, NEW_EXTRA_TEXT_2, NEW_EXTRA_TEXT_3,
                                     LINE_ITEM_TYPE, CLIENT_SUPPLIED_PROCESSES, ALTERNATIVE_SUPPLIER_CODE, PURCHASE_LINE_NUMBER,
                                     WHOLESALE_PRICE, MARGIN_PERCENT, MARGIN_PRICE, LIST_PRICE
                              FROM SALES_LINE";
        string sql = rawSql + " WHERE 1=1" + ModifiedSince(watermarkUtc);
        // The secret is read once and reused for every line's returns URL.
        byte[] secret = settings.ReturnsUrlSecretBytes();
        foreach (DocumentLineProjection line in await QueryAsync(ct, sql, ReadLine))
        {
            ct.ThrowIfCancellationRequested();
            yield return line with
            {
                ReturnsReferenceUrl = FormatReturnsUrl(settings, "SIL", Sage50Resolve(line.DocumentId),
                    ((int)(line.SourceLineNumber ?? 0)).ToString(), secret),
                DocumentId = Sage50Resolve(line.DocumentId)
            };
        }
    }

    public async IAsyncEnumerable<AllocationProjection> GetAllocationsModifiedSinceAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        const string sql = @"SELECT ALLOCATIONS_REF, CUSTOMER_SUPPLIER_CODE, TOTAL_PAYMENT_AMOUNT, TOTAL_ALLOCATED_AMOUNT,
                                     TOTAL_DISCOUNT_AMOUNT, ALLOCATION_METHOD, IN_FURTHER_BALANCE, AGED, SOP_FLAG,
                                     DATE, RECORD_MODIFY_DATE, SIMS_REF, LINK_ALLOCATION_REF_2, BASE_CURRENCY_AMOUNT
                              FROM ALLOCATIONS WHERE DELETED_FLAG = 0";
        foreach (AllocationProjection projection in await QueryAsync(ct, sql + ModifiedSince(watermarkUtc), ReadAllocation))
        {
            ct.ThrowIfCancellationRequested();
            yield return projection;
        }
    }

    private async Task<Dictionary<(string Type, string Account, string Ref), AuditMatch>> FetchSalesAuditAsync(CancellationToken ct) =>
        GroupSalesAudit(await QueryAsync(ct,
            "SELECT HEADER_NUMBER, TYPE, ACCOUNT_REF, ISP_REFERENCE, DATE, FOREIGN_GROSS_AMOUNT, FOREIGN_OUTSTANDING, OUTSTANDING, DELETED_FLAG, RECORD_MODIFY_DATE, DUE_DATE, FOREIGN_NET_AMOUNT, NET_AMOUNT, FOREIGN_TAX_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT FROM AUDIT_HEADER WHERE TYPE = 'SI' OR TYPE = 'SC'", r =>
        {
            int header = r.GetInt32(0);
            // TYPE is always SI or SC under this WHERE clause, so it is never null here.
            string type = Str(r, 1)!, account = Str(r, 2) ?? "";
            int invoiceRef = ReadInt(r, 3);
            DateOnly date = DateOnly.FromDateTime(r.GetDateTime(4));
            // Magnitudes are taken so that credits (SC), which may carry negative amounts, sum on
            // the same scale as invoices (SI).
            decimal gross = Math.Abs(Dec(r, 5)), grossBase = Math.Abs(Dec(r, 15));
            decimal net = Math.Abs(Dec(r, 11)), netBase = Math.Abs(Dec(r, 12));
            decimal tax = Math.Abs(Dec(r, 13)), taxBase = Math.Abs(Dec(r, 14));
            decimal outstanding = Math.Abs(Dec(r, 6)), outstandingBase = Math.Abs(Dec(r, 7));
            bool deleted = ReadInt(r, 8) != 0;
            DateTime? modifiedUtc = r.IsDBNull(9) ? null : ToUtc(r.GetDateTime(9));
            DateOnly? due = r.IsDBNull(10) ? null : DateOnly.FromDateTime(r.GetDateTime(10));
            return new SalesAuditRow(header, type, account, invoiceRef, date, gross, grossBase,
                net, netBase, tax, taxBase, outstanding, outstandingBase, deleted, modifiedUtc, due);
        }));

    /// <summary>
    /// Rows with a zero or negative ISP_REFERENCE (ReadInt gives 0 for NULL) cannot key a document
    /// and are dropped. The reference is formatted with the invariant culture so it compares equal
    /// to DocumentProjection.SourceId.
    /// </summary>
    internal static Dictionary<(string Type, string Account, string Ref), AuditMatch> GroupSalesAudit(IEnumerable<SalesAuditRow> rows) =>
        rows.Where(r => r.InvoiceRef > 0)
            .GroupBy(r => (r.Type, Account: r.Account, Ref: r.InvoiceRef.ToString(CultureInfo.InvariantCulture)))
            .ToDictionary(g => g.Key, g => new AuditMatch(
                g.Where(r => !r.Deleted).Select(r => r.Header).ToList(),
                g.Where(r => !r.Deleted).Sum(r => r.Gross),
                g.Where(r => !r.Deleted).Sum(r => r.Outstanding),
            g.Where(r => !r.Deleted).Sum(r => r.OutstandingBase),
            g.Any(r => !r.Deleted) ? g.Where(r => !r.Deleted).Min(r => r.Date) : (DateOnly?)null,
            g.Where(r => !r.Deleted).Min(r => r.Due),
            g.Where(r => !r.Deleted).ToList().Count == 0,
            g.Max(r => r.ModifiedUtc),
            new Amounts(
                g.Where(r => !r.Deleted).Sum(r => r.Net),
                g.Where(r => !r.Deleted).Sum(r => r.NetBase),
                g.Where(r => !r.Deleted).Sum(r => r.Tax),
                g.Where(r => !r.Deleted).Sum(r => r.TaxBase),
                g.Where(r => !r.Deleted).Sum(r => r.Gross),
                g.Where(r => !r.Deleted).Sum(r => r.GrossBase))));

    /// <summary>Booked-form (SI/SC) audit key for a projected invoice/credit note.</summary>
    private static (string Type, string Account, string Ref) AuditKey(DocumentProjection d) => (
        d.DocumentType == "credit_note" ? "SC" : "SI",
        d.PartyId[2..],
        d.SourceId);
}
