/*
 * Reads a Sage 50 company over ODBC and serves it through the SDK's company, party, catalog,
 * document, inventory, procurement and sales-order interfaces. The queries shown run through
 * QueryAsync, which opens a fresh connection for each call, reads on a pool thread and maps each
 * row with a delegate; Str and ReadInt turn raw column values into trimmed strings and ints. UTC
 * watermarks become Sage-local timestamps in ModifiedSince, and local timestamps read back become
 * UTC in ToUtc, both through Zone. The base currency is cached after its first successful read,
 * guarded by _gate. Sales audit headers are grouped by type, account and reference so projected
 * invoices and credit notes can be matched to them.
 */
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

// Reads Sage 50 through its ODBC driver.
public sealed partial class OdbcSage50DataSource(Sage50Settings settings) : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    // Every query opens a connection of its own; the gate guards the cached base currency.
    private readonly Lock _gate = new();

    /// <summary>
    /// Stays null until a non-blank code has been read, so a failed or blank read is retried on the
    /// next call.
    /// </summary>
    private string? _baseCurrency;

    /// <summary>
    /// The cache is checked under the lock but the query runs outside it, so concurrent first
    /// callers may each query; only OdbcException is caught, so cancellation still propagates.
    /// </summary>
    public async Task<string?> GetBaseCurrencyAsync(CancellationToken ct)
    {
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
            // Returned without caching, so the next call queries again.
            if (code is null)
            {
                return null;
            }

            lock (_gate)
            {
                // ??= keeps a code another caller stored first, so every caller sees the same
                // cached value.
                return _baseCurrency ??= code;
            }
        }
        catch (OdbcException)
        {
            return null;
        }
    }

    /// <summary>
    /// First() throws if COMPANY has no row. A START_MONTH of 4 gives month 4 and day 1; 0 (also
    /// what a NULL reads as) or 13 gives null for both.
    /// </summary>
    public async Task<CompanyProfileRecord> GetCompanyProfileAsync(CancellationToken ct)
    {
        IReadOnlyList<(string Name, int Month, string Country)> company = await QueryAsync(ct,
            "SELECT NAME, START_MONTH, COUNTRY_CODE FROM COMPANY",
            r => (Str(r, 0), ReadInt(r, 1), Str(r, 2)));
        (string name, int month, string country) = company.First();

        // Earliest non-deleted audit date, used as the earliest ledger date.
        IReadOnlyList<DateOnly?> dates = await QueryAsync(ct,
            "SELECT MIN(DATE) FROM AUDIT_HEADER WHERE DELETED_FLAG = 0",
            r => r.IsDBNull(0) ? null : (DateOnly?)DateOnly.FromDateTime(r.GetDateTime(0)));
        // MIN over no matching rows yields NULL, which maps to null here.
        DateOnly? earliest = dates.FirstOrDefault();

        string? baseCurrency = await GetBaseCurrencyAsync(ct);
        // GB is the default when COUNTRY_CODE is empty.
        var profile = new CompanyProfile(name, baseCurrency, "Europe/London",
            month is >= 1 and <= 12 ? month : null, month is >= 1 and <= 12 ? 1 : null, country ?? "GB");
        return new CompanyProfileRecord(profile, earliest);
    }

    // --- Parties ---------------------------------------------------------

    // Customers and suppliers come from the two ledgers, activities from CONTACT_HISTORY.
    public IAsyncEnumerable<PartyProjection> GetPartiesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => GetPartiesAsync(watermarkUtc, ct);

    public IAsyncEnumerable<ActivityProjection> GetActivitiesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => GetActivities(watermarkUtc, ct);

    /// <summary>
    /// Maps CONTACT_HISTORY type numbers to activity kinds, e.g. 8 gives "email" and 3 falls
    /// through to "other".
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
        // Any ODBC failure gives an empty map, so prices lose their currency instead of the read
        // failing; a repeated NUMBER would make ToDictionary throw, which is not caught.
        try
        {
            // Str trims and turns blanks into null, so the Length: 3 pattern drops both missing
            // codes and codes of any other length.
            return (await QueryAsync(ct, "SELECT NUMBER, CODE FROM CURRENCY", r => (ReadInt(r, 0), Str(r, 1))))
                .Where(c => c.Item2 is { Length: 3 })
                .ToDictionary(c => c.Item1, c => c.Item2!);
        }
        catch (OdbcException)
        {
            return new Dictionary<int, string>();
        }
    }

    // Products and prices come from STOCK, PRICE and PRICE_LIST.
    public IAsyncEnumerable<ProductProjection> GetProductsModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => GetProductsAsync(watermarkUtc, ct);

    public IAsyncEnumerable<PriceProjection> GetPricesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => GetPricesAsync(watermarkUtc, ct);

    /// <summary>
    /// Maps the STOCK type flag, e.g. 2 gives "service" and anything unlisted gives "other".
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
        // Works for any column type by formatting the value; a value that is blank after trimming,
        // such as "  ", becomes null like a database NULL.
        if (reader.IsDBNull(i))
        {
            return null;
        }
        string? value = reader.GetValue(i).ToString()?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// NULL reads as 0, so callers cannot tell a missing value from zero; Convert accepts any
    /// numeric column type.
    /// </summary>
    private static int ReadInt(OdbcDataReader reader, int i) =>
        reader.IsDBNull(i) ? 0 : Convert.ToInt32(reader.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// The blocking ODBC calls run on a pool thread with a connection of their own, so nothing is
    /// shared between queries. All rows are buffered before returning. Cancellation is checked per
    /// row, and WaitAsync stops the caller waiting at once even while the driver call is still
    /// blocked.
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
                ct.ThrowIfCancellationRequested();
                rows.Add(map(reader));
            }
            return rows;
        }, ct).WaitAsync(ct);

    /// <summary>
    /// Returns a fragment to append after an existing WHERE condition; with no watermark it is
    /// empty and every row matches. SpecifyKind makes the value count as UTC whatever its Kind. A
    /// summer watermark of 12:00 UTC becomes '13:00:00', a winter one stays '12:00:00'; fractional
    /// seconds are dropped by the format.
    /// </summary>
    internal static string ModifiedSince(DateTime? watermarkUtc)
    {
        if (!watermarkUtc.HasValue)
        {
            return string.Empty;
        }
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(watermarkUtc.Value, DateTimeKind.Utc), Zone);
        return " AND RECORD_MODIFY_DATE > {ts '" + local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'}";
    }

    /// <summary>
    /// With no watermark it reports a change without querying; otherwise tables are counted in
    /// order and the first with a newer row ends the loop. "WHERE 1=1" gives the fragment's leading
    /// AND something to attach to.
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
    /// <summary>
    /// Resetting Kind to Unspecified makes the conversion read the value as Zone time. A gap time
    /// such as 01:30 on the spring-forward day becomes 02:30 BST, i.e. 01:30 UTC; an ambiguous
    /// autumn time is taken as standard time by ConvertTimeToUtc.
    /// </summary>
    internal static DateTime ToUtc(DateTime local)
    {
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // skip nonexistent spring-forward 01:00-02:00 local
        if (Zone.IsInvalidTime(local))
        {
            local = local.AddHours(1);
        }
        return TimeZoneInfo.ConvertTimeToUtc(local, Zone);
    }

    /// <summary>
    /// The double-to-decimal cast throws OverflowException for NaN, infinity or values beyond
    /// decimal range.
    /// </summary>
    private static decimal Money(double value) => Money((decimal)value);
    private static decimal Money(decimal value) => MoneyRounding.Round(value);

    // --- Documents / procurement / sales orders ------------------------

    // The SDK's document members run the invoicing-module and audit-trail readers.
    public IAsyncEnumerable<DocumentProjection> GetDocumentsModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => GetDocumentsAsync(watermarkUtc, ct);

    public IAsyncEnumerable<DocumentLineProjection> GetDocumentLinesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => GetDocumentLinesAsync(watermarkUtc, ct);

    public IAsyncEnumerable<AllocationProjection> GetAllocationsModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => EnumerateAllocationsAsync(watermarkUtc, ct);

    /// <summary>
    /// Reads every SI and SC header with no watermark filter. Amounts are stored as absolute
    /// values, so the sign in Sage does not matter. GetInt32 and GetDateTime throw on a NULL header
    /// number or date; column 15 is GROSS_AMOUNT, listed last.
    /// </summary>
    private async Task<Dictionary<(string Type, string Account, string Ref), AuditMatch>> FetchSalesAuditAsync(CancellationToken ct) =>
        GroupSalesAudit(await QueryAsync(ct,
            "SELECT HEADER_NUMBER, TYPE, ACCOUNT_REF, ISP_REFERENCE, DATE, FOREIGN_GROSS_AMOUNT, FOREIGN_OUTSTANDING, OUTSTANDING, DELETED_FLAG, RECORD_MODIFY_DATE, DUE_DATE, FOREIGN_NET_AMOUNT, NET_AMOUNT, FOREIGN_TAX_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT FROM AUDIT_HEADER WHERE TYPE = 'SI' OR TYPE = 'SC'", r =>
        {
            int header = r.GetInt32(0);
            string type = Str(r, 1)!, account = Str(r, 2) ?? "";
            int invoiceRef = ReadInt(r, 3);
            DateOnly date = DateOnly.FromDateTime(r.GetDateTime(4));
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
    /// References of 0, which is also what a NULL reads as, are dropped, and the reference is keyed
    /// as an invariant string. Sums, dates and header lists use only non-deleted rows, while the
    /// modified time is the latest over all rows so a deletion still counts as a change. For two SI
    /// rows on one account and reference with gross 100 and 20, the second deleted, the entry holds
    /// one header and gross 100; with both deleted it holds no headers, zero sums, a null date and
    /// the all-deleted flag set.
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
