/*
 * Answers the receivables and payables tool queries from a document projection. Invoices, lines,
 * allocations, open items, aged balances and turnover are all served from one code path, and a
 * direction string keeps the two sides apart. ExecuteAsync picks a handler by tool id. Each
 * handler passes a DocumentFilterHint to IDocumentsProjectionReader and then applies its filters
 * again in memory, so the result does not depend on how closely the reader honours the hint.
 * Matches are sorted and paged through ReferencePaging and mapped to contract records. Aged
 * balances and turnover first group documents into report rows. The only shared state is the
 * static read-only option lists, and an optional warnings collection records ledger-amended
 * documents.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;

using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Documents;
using Quaberia.Insights.Contracts.Receivables;

namespace Quaberia.Insights.Connectors.Sdk.Documents;

/// <summary>
/// Executes the invoice and credit note queries of Receivables and Payables from a shared
/// projection. The two packages differ only in the <c>payables.</c> prefix and direction,
/// so one executor serves both.
/// </summary>
/// <remarks>
/// Every result is sorted deterministically. Turnover totals include every reportable
/// document in the period, credit notes with a negative sign.
/// </remarks>
public static class DocumentsQueryHandler
{
    public const int DefaultPageSize = 50;

    /// <summary>
    /// Allowed values of the turnover "grain" argument, given to OptionalEnum with "total" as the
    /// default.
    /// </summary>
    internal static readonly string[] Grains =
        ["total", "day", "week", "month", "quarter", "year"];

    /// <summary>
    /// Allowed turnover group_by dimensions. "party" comes from the document itself, while the
    /// other three come from lines and make TurnoverAsync fetch them.
    /// </summary>
    internal static readonly string[] GroupBys =
        ["party", "product", "account", "department"];

    /// <summary>
    /// Allowed date bases for turnover, which choose whether IssueDate or PostedDate places a
    /// document in the period.
    /// </summary>
    internal static readonly string[] DateBases = ["issue_date", "posted_date"];

    /// <summary>
    /// Sort keys for aged balances. AgedBalancesAsync maps each name to a column, and
    /// "dimension_key" or any name it does not map sorts by the row key.
    /// </summary>
    internal static readonly string[] AgedOrderBys =
    [
        "dimension_key", "party", "current", "days_1_30", "days_31_60", "days_61_90",
        "days_91_plus", "unallocated_credit", "total_outstanding"
    ];

    /// <summary>
    /// Sort keys for turnover rows. They are mapped in TurnoverAsync, and any name not mapped there
    /// falls back to the composite row key.
    /// </summary>
    internal static readonly string[] TurnoverOrderBys =
    [
        "dimension_key", "net_invoiced", "tax", "gross_invoiced", "invoice_count",
        "credit_note_count"
    ];

    /// <summary>
    /// Only the exact group "payables" gives "payable"; every other string gives "receivable".
    /// </summary>
    public static string DirectionOf(string toolGroup) =>
        toolGroup == "payables" ? "payable" : "receivable";

    /// <summary>
    /// Both tool prefixes share one handler. The direction used for filtering comes from the
    /// argument, not from the prefix of toolId. Allocation and turnover queries receive no warnings
    /// collection.
    /// </summary>
    public static async Task<object> ExecuteAsync(
        string toolId, string direction, string connectionId, JsonElement args,
        IDocumentsProjectionReader reader, CancellationToken ct,
        ICollection<string>? warnings = null)
    {
        // An id not listed here throws PluginQueryException with the code "query_not_supported".
        return toolId switch
        {
            "receivables_list_invoices" or "payables_list_invoices" =>
                await ListInvoicesAsync(direction, connectionId, args, reader, ct, warnings),
            "receivables_get_invoice" or "payables_get_invoice" =>
                await GetInvoiceAsync(direction, connectionId, args, reader, ct, warnings),
            "receivables_list_invoice_lines" or "payables_list_invoice_lines" =>
                await ListLinesAsync(direction, connectionId, args, reader, ct, warnings),
            "payables_list_allocations" or "receivables_list_allocations" =>
                await ListAllocationsAsync(direction, connectionId, args, reader, ct),
            "receivables_list_open_invoices" or "payables_list_open_invoices" =>
                await ListOpenAsync(direction, connectionId, args, reader, ct, warnings),
            "receivables_get_aged_balances" or "payables_get_aged_balances" =>
                await AgedBalancesAsync(direction, args, reader, ct, warnings),
            "receivables_get_turnover" or "payables_get_turnover" =>
                await TurnoverAsync(direction, args, reader, ct),
            _ => throw new PluginQueryException(
                "query_not_supported", $"Query '{toolId}' is not supported by this connector.")
        };
    }

    private static async Task<InvoiceList> ListInvoicesAsync(
        string direction, string connectionId, JsonElement args,
        IDocumentsProjectionReader reader, CancellationToken ct,
        ICollection<string>? warnings)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var partyIds = QueryArgs.OptionalStringArray(args, "party_ids");
        // When the arguments are absent, statuses and document types default to
        // DocumentStatuses.All and DocumentTypes.All. An empty list lets every value through
        // because of the Count == 0 checks below.
        var statuses = QueryArgs.OptionalStringArray(args, "statuses", DocumentStatuses.All);
        var types = QueryArgs.OptionalStringArray(args, "document_types", DocumentTypes.All);
        var (from, to) = ReferencePaging.Window(args);

        // The hint carries the party ids, the window and the statuses. The Where chain then
        // re-checks direction, free-text query, parties, statuses, types and window on whatever
        // the reader returns.
        var documents = (await reader.GetDocumentsAsync(
                direction,
                new DocumentFilterHint([], partyIds, from, to, false, statuses),
                ct))
            .Where(d => d.Direction == direction)
            .Where(d => ReferencePaging.Matches(query, d.Id, d.Number, d.Reference, d.PartyId, d.PartyName))
            .Where(d => partyIds.Count == 0 || partyIds.Contains(d.PartyId))
            .Where(d => statuses.Count == 0 || statuses.Contains(d.Status))
            .Where(d => types.Count == 0 || types.Contains(d.DocumentType))
            .Where(d => ReferencePaging.InWindow(d.IssueDate, from, to))
            .ToList();

        // Rows are keyed by Id with UpdatedUtc as the change stamp, and PeriodPin(args) is passed
        // along because this listing takes a period window.
        var (page, paging) = ReferencePaging.SortAndPage(
            args, documents, d => d.Id, d => d.UpdatedUtc, ReferencePaging.PeriodPin(args));

        // Only documents on the returned page are checked, so the warning covers what the caller
        // actually sees.
        WarnLedgerAmended(page, warnings);
        var items = new List<Invoice>();
        items.AddRange(page.Select(d => ToInvoice(connectionId, d)));
        return new InvoiceList(new ReadOnlyCollection<Invoice>(items), paging);
    }

    /// <summary>
    /// RequireDocumentAsync does not check the document type, so an invoice_id that names a credit
    /// note also resolves here.
    /// </summary>
    private static async Task<Invoice> GetInvoiceAsync(
        string direction, string connectionId, JsonElement args,
        IDocumentsProjectionReader reader, CancellationToken ct,
        ICollection<string>? warnings)
    {
        var document = await RequireDocumentAsync(
            direction, QueryArgs.RequiredString(args, "invoice_id"), reader, ct);
        WarnLedgerAmended([document], warnings);
        return ToInvoice(connectionId, document);
    }

    private static async Task<InvoiceLineList> ListLinesAsync(
        string direction, string connectionId, JsonElement args,
        IDocumentsProjectionReader reader, CancellationToken ct,
        ICollection<string>? warnings)
    {
        // The document is resolved first so that an unknown id raises not-found before any lines
        // are read.
        var document = await RequireDocumentAsync(
            direction, QueryArgs.RequiredString(args, "invoice_id"), reader, ct);
        WarnLedgerAmended([document], warnings);
        var query = QueryArgs.OptionalString(args, "query");

        // Lines are re-filtered to this document's id, because the reader is asked with a list of
        // ids.
        var lines = (await reader.GetLinesAsync(direction, [document.Id], ct))
            .Where(l => l.DocumentId == document.Id)
            .Where(l => ReferencePaging.Matches(query, l.Id, l.Description, l.ProductId, l.ProductLabel))
            .ToList();

        var (page, paging) = ReferencePaging.SortAndPage(
            args, lines, l => l.Id, l => l.UpdatedUtc);

        var items = new List<InvoiceLine>();
        // Each line receives its parent document to build the reference back to the invoice or
        // credit note.
        items.AddRange(page.Select(l => ToLine(connectionId, l, document)));
        return new InvoiceLineList(new ReadOnlyCollection<InvoiceLine>(items), paging);
    }

    /// <summary>
    /// The hint narrows by document ids only. Payment ids are applied solely by the in-memory
    /// filter below, and the period window tests AllocationDate.
    /// </summary>
    private static async Task<AllocationList> ListAllocationsAsync(
        string direction, string connectionId, JsonElement args,
        IDocumentsProjectionReader reader, CancellationToken ct)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var documentIds = QueryArgs.OptionalStringArray(args, "document_ids");
        var paymentIds = QueryArgs.OptionalStringArray(args, "payment_ids");
        var (from, to) = ReferencePaging.Window(args);

        var allocations = (await reader.GetAllocationsAsync(
                direction, new DocumentFilterHint(documentIds, [], from, to, false, []), ct))
            .Where(a => a.Direction == direction)
            .Where(a => ReferencePaging.Matches(query, a.Id, a.PaymentId, a.PaymentLabel, a.DocumentId, a.DocumentLabel))
            .Where(a => documentIds.Count == 0 || documentIds.Contains(a.DocumentId))
            .Where(a => paymentIds.Count == 0 || paymentIds.Contains(a.PaymentId))
            .Where(a => ReferencePaging.InWindow(a.AllocationDate, from, to))
            .ToList();

        var (page, paging) = ReferencePaging.SortAndPage(
            args, allocations, a => a.Id, a => a.UpdatedUtc, ReferencePaging.PeriodPin(args));

        var items = new List<Allocation>();
        items.AddRange(page.Select(a => ToAllocation(connectionId, a)));
        return new AllocationList(new ReadOnlyCollection<Allocation>(items), paging);
    }

    /// <summary>
    /// Open items take no period window; openness is decided by OpenDocumentsAsync from outstanding
    /// amounts.
    /// </summary>
    private static async Task<InvoiceList> ListOpenAsync(
        string direction, string connectionId, JsonElement args,
        IDocumentsProjectionReader reader, CancellationToken ct,
        ICollection<string>? warnings)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var partyIds = QueryArgs.OptionalStringArray(args, "party_ids");
        var overdueOnly = QueryArgs.OptionalBool(args, "overdue_only", false);
        // "Today" comes from the arguments through CompanyToday, so overdue checks follow the
        // company's date rather than the server clock.
        var today = ReferencePaging.CompanyToday(args);

        // A document without a due date is measured from its issue date. The comparison is strict,
        // so an item due today is not overdue.
        var documents = (await OpenDocumentsAsync(direction, partyIds, reader, ct))
            .Where(d => ReferencePaging.Matches(query, d.Id, d.Number, d.Reference, d.PartyId, d.PartyName))
            .Where(d => !overdueOnly || (d.DueDate ?? d.IssueDate) < today)
            .ToList();

        var (page, paging) = ReferencePaging.SortAndPage(
            args, documents, d => d.Id, d => d.UpdatedUtc);

        WarnLedgerAmended(page, warnings);
        var items = new List<Invoice>();
        items.AddRange(page.Select(d => ToInvoice(connectionId, d)));
        return new InvoiceList(new ReadOnlyCollection<Invoice>(items), paging);
    }

    // ------------------------------------------------------------------ aged balances

    private sealed record AgedRow(
        string PartyId,
        string PartyName,
        string Currency,
        string BaseCurrency,
        (decimal, decimal)[] Buckets,
        (decimal, decimal) Credit,
        (decimal, decimal) Total)
    {
        /// <summary>
        /// Party id and currency joined by "|" identify a row. The key is the default sort key and
        /// the final tie-breaker.
        /// </summary>
        public string Key => $"{PartyId}|{Currency}";

        /// <summary>
        /// Bucket indexes 0 to 4 are current, 1 to 30, 31 to 60, 61 to 90 and 91 or more days. Each
        /// tuple holds the amount in the document currency and then in the base currency, and the
        /// two leading nulls fill the fields the row does not use.
        /// </summary>
        public AgedBalanceRow ToRow() => new(
            null,
            null,
            new ReadOnlyCollection<DimensionValue>(new DimensionValue[]
            {
                new("party", PartyId, PartyName), new("currency", Currency)
            }),
            new EntityRef(PartyId, "party", PartyName),
            Currency,
            BaseCurrency,
            DualAmount.Of(Buckets[0].Item1, Buckets[0].Item2),
            DualAmount.Of(Buckets[1].Item1, Buckets[1].Item2),
            DualAmount.Of(Buckets[2].Item1, Buckets[2].Item2),
            DualAmount.Of(Buckets[3].Item1, Buckets[3].Item2),
            DualAmount.Of(Buckets[4].Item1, Buckets[4].Item2),
            DualAmount.Of(Credit.Item1, Credit.Item2),
            DualAmount.Of(Total.Item1, Total.Item2));
    }

    /// <summary>
    /// Builds one aged row per party and currency from every open document and drops rows whose
    /// total is zero in both currencies unless include_zero_balances is set. The rows are then
    /// ordered and paged.
    /// </summary>
    private static async Task<AgedBalanceList> AgedBalancesAsync(
        string direction, JsonElement args, IDocumentsProjectionReader reader,
        CancellationToken ct, ICollection<string>? warnings)
    {
        var partyIds = QueryArgs.OptionalStringArray(args, "party_ids");
        var includeZero = QueryArgs.OptionalBool(args, "include_zero_balances", false);
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", AgedOrderBys);
        var sortDirection = ReferencePaging.SortDirection(args);
        var today = ReferencePaging.CompanyToday(args);

        var documents = await OpenDocumentsAsync(direction, partyIds, reader, ct);
        // Unlike the listings, the warning here covers every open document, since all of them feed
        // the totals.
        WarnLedgerAmended(documents, warnings);

        // Per party and currency.
        var groups = documents
            .GroupBy(d => (d.PartyId, d.Currency))
            .Select(g => Age(g.Key.PartyId, g.Key.Currency, g.ToList(), today))
            .Where(r => includeZero || r.Total != (0m, 0m))
            .ToList();

        // Amount columns sort on the document-currency figure. The party sort uses the name and
        // falls back to the id when the name is null.
        Func<AgedRow, IComparable> by = orderBy switch
        {
            "party" => r => r.PartyName ?? r.PartyId,
            "current" => r => r.Buckets[0].Item1,
            "days_1_30" => r => r.Buckets[1].Item1,
            "days_31_60" => r => r.Buckets[2].Item1,
            "days_61_90" => r => r.Buckets[3].Item1,
            "days_91_plus" => r => r.Buckets[4].Item1,
            "unallocated_credit" => r => r.Credit.Item1,
            "total_outstanding" => r => r.Total.Item1,
            _ => r => r.Key
        };

        // Currency is given as the leading selector and the row key as the last tie-breaker, so
        // rows in different currencies are not interleaved by amount.
        var ordered = ReferencePaging.OrderReport(
            groups, r => r.Currency, by, r => r.Key, sortDirection);
        // Paging happens after ordering, so page boundaries follow the chosen sort. No period pin
        // is passed because aged balances have no period.
        var (page, paging) = ReferencePaging.Page(args, ordered);

        var items = new List<AgedBalanceRow>();
        items.AddRange(page.Select(r => r.ToRow()));
        return new AgedBalanceList(new ReadOnlyCollection<AgedBalanceRow>(items), paging);
    }

    // ------------------------------------------------------------------ turnover

    private sealed record Contribution(
        DocumentProjection Document,
        DateOnly Start,
        DateOnly End,
        IReadOnlyList<DimensionValue> Dimensions,
        decimal Net,
        decimal NetBase,
        decimal Tax,
        decimal TaxBase);

    /// <summary>
    /// Sums net and tax per period bucket, group-by dimensions and currency over reportable
    /// documents in the required period. Credit notes are subtracted.
    /// </summary>
    private static async Task<TurnoverList> TurnoverAsync(
        string direction, JsonElement args, IDocumentsProjectionReader reader,
        CancellationToken ct)
    {
        var (start, end) = ReferencePaging.Window(args);
        // Both bounds are required. The filters below treat the range as half-open, including the
        // start and excluding the end.
        if (start is not { } rangeFrom || end is not { } rangeTo)
        {
            throw new PluginQueryException(
                "invalid_query_arguments",
                "period is required for turnover; pass a preset or start and end_exclusive.");
        }

        var grain = QueryArgs.OptionalEnum(args, "grain", "total", Grains);
        // Duplicates are removed so that a dimension repeated in group_by does not appear twice in
        // the row key or in the dimension list.
        var groupBy = QueryArgs.OptionalStringArray(args, "group_by", GroupBys).Distinct().ToList();
        var dateBasis = QueryArgs.OptionalEnum(args, "date_basis", "issue_date", DateBases);
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", TurnoverOrderBys);
        var sortDirection = ReferencePaging.SortDirection(args);

        // Dates go into the hint only on the issue_date basis, and on the posted_date basis the
        // period is applied solely by the Where below. Statuses are limited to the reportable set
        // both in the hint and again in memory.
        var documents = (await reader.GetDocumentsAsync(
                direction,
                new DocumentFilterHint(
                    [], [],
                    dateBasis == "issue_date" ? start : null,
                    dateBasis == "issue_date" ? end : null,
                    false,
                    DocumentStatuses.Reportable),
                ct))
            .Where(d => d.Direction == direction && DocumentStatuses.Reportable.Contains(d.Status))
            .Where(d => dateBasis switch
            {
                "posted_date" => d.PostedDate is { } posted && posted >= rangeFrom && posted < rangeTo,
                _ => d.IssueDate >= rangeFrom && d.IssueDate < rangeTo
            })
            .ToList();

        // Lines only when grouping needs them, one fetch for the reporting set.
        ILookup<string, DocumentLineProjection>? byDocument = null;
        // Line-level dimensions need lines. Once they are fetched, every contribution is per line,
        // including the party dimension.
        if (groupBy.Any(g => g is "product" or "account" or "department"))
        {
            // One fetch covers every reporting document, and the lookup indexes the lines by
            // document id for the loop.
            byDocument = (await reader.GetLinesAsync(
                    direction, documents.Select(d => d.Id).ToList(), ct))
                .ToLookup(l => l.DocumentId);
        }

        var contributions = new List<Contribution>();
        foreach (var document in documents)
        {
            // The sign factor nets credit notes against invoices. For example, an invoice with net
            // 100 and a credit note with net 30 in the same row give net 70.
            var factor = document.DocumentType == "credit_note" ? -1m : 1m;
            // PostedDate has a value here, because the posted_date filter above kept only
            // documents that have one.
            var date = dateBasis == "issue_date" ? document.IssueDate : document.PostedDate!.Value;
            // The date is mapped to the bounds of its grain period. The start is part of the
            // grouping key and both bounds become the row's period.
            var (from, to) = ReferencePaging.Bucket(date, grain, rangeFrom, rangeTo);

            // Without line dimensions, a document contributes once with its own totals.
            if (byDocument is null)
            {
                contributions.Add(new Contribution(
                    document, from, to, Dimensions(groupBy, document, null),
                    factor * document.Net, factor * document.NetBase,
                    factor * document.Tax, factor * document.TaxBase));
                continue;
            }

            // With line dimensions, the amounts are the lines' own. A document with no lines adds
            // nothing, and a ledger-amended document can sum differently from its totals.
            foreach (var line in byDocument[document.Id])
            {
                contributions.Add(new Contribution(
                    document, from, to, Dimensions(groupBy, document, line),
                    factor * line.Net, factor * line.NetBase,
                    factor * line.Tax, factor * line.TaxBase));
            }
        }

        // Contributions group by period start, the dimension values joined with "|", and the
        // document currency. Labels are not in the key, so the row shows the labels of its first
        // contribution.
        var rows = contributions
            .GroupBy(c => (
                c.Start,
                Key: string.Join("|", c.Dimensions.Select(v => v.Value)),
                Currency: c.Document.Currency))
            .Select(g =>
            {
                var first = g.First();
                var net = DualAmount.Of(g.Sum(c => c.Net), g.Sum(c => c.NetBase));
                var tax = DualAmount.Of(g.Sum(c => c.Tax), g.Sum(c => c.TaxBase));
                // Gross is net plus tax, computed separately in the document currency and in the
                // base currency.
                var total = DualAmount.Of(
                    g.Sum(c => c.Net) + g.Sum(c => c.Tax),
                    g.Sum(c => c.NetBase) + g.Sum(c => c.TaxBase));
                // The counts are the documents behind the lines, not the lines grouped.
                var documentsInRow = g.Select(c => c.Document).DistinctBy(d => d.Id).ToList();
                // The key is the ISO period start, the dimension values and the currency, and it
                // serves as the default sort and the tie-breaker.
                var key = $"{ReferencePaging.Iso(first.Start)}|{g.Key.Key}|{g.Key.Currency}";

                // The document-currency net and tax are kept beside the row for sorting. The
                // counts cover only the types "invoice" and "credit_note", so other document types
                // are counted by neither.
                return (Key: key, Sums: (g.Sum(c => c.Net), g.Sum(c => c.Tax)), Row: new TurnoverRow(
                    ReferencePaging.Iso(first.Start),
                    ReferencePaging.Iso(first.End),
                    new ReadOnlyCollection<DimensionValue>(first.Dimensions
                        .Append(new DimensionValue("currency", g.Key.Currency))
                        .ToArray()),
                    g.Key.Currency,
                    first.Document.BaseCurrency,
                    net,
                    tax,
                    total,
                    documentsInRow.Count(d => d.DocumentType == "invoice"),
                    documentsInRow.Count(d => d.DocumentType == "credit_note")));
            })
            .ToList();

        // Gross sorting adds net and tax in the document currency, which matches the row's gross
        // amount.
        Func<(string Key, (decimal, decimal) Sums, TurnoverRow Row), IComparable> byRow =
            orderBy switch
            {
                "net_invoiced" => r => r.Sums.Item1,
                "tax" => r => r.Sums.Item2,
                "gross_invoiced" => r => r.Sums.Item1 + r.Sums.Item2,
                "invoice_count" => r => r.Row.InvoiceCount,
                "credit_note_count" => r => r.Row.CreditNoteCount,
                _ => r => r.Key
            };

        // Currency always leads, amounts are never mixed across currencies.
        var ordered = ReferencePaging.OrderReport(
            rows, r => r.Row.Currency, byRow, r => r.Key, sortDirection);
        // PeriodPin(args) is passed here because turnover is always bound to a period.
        var (page, paging) = ReferencePaging.Page(args, ordered, ReferencePaging.PeriodPin(args));

        var items = new List<TurnoverRow>();
        items.AddRange(page.Select(r => r.Row));
        return new TurnoverList(new ReadOnlyCollection<TurnoverRow>(items), paging);
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// Warns about documents amended in the ledger after posting: their amounts are the
    /// ledger's, while their lines show the original document.
    /// </summary>
    private static void WarnLedgerAmended(
        IEnumerable<DocumentProjection> documents, ICollection<string>? warnings)
    {
        // A null collection means the caller gathers no warnings, so nothing is computed.
        if (warnings is null) return;

        var amended = documents.Where(d => d.LedgerAmended).Select(d => d.Id).ToList();
        if (amended.Count == 0) return;

        // At most ten ids are listed. For example, 13 amended documents give the first ten ids
        // followed by " and 3 more".
        var sample = string.Join(", ", amended.Take(10)) +
                     (amended.Count > 10 ? $" and {amended.Count - 10} more" : "");
        warnings.Add(
            $"{amended.Count} document(s) were amended in the ledger after posting ({sample}). " +
            "Their net, tax, gross and outstanding are the ledger amounts, which the source's " +
            "own aged report uses; their lines show the original document and may not add up " +
            "to them.");
    }

    /// <summary>
    /// Requests documents with the flag set to true and reportable statuses, then re-checks
    /// direction, status, a non-zero outstanding and the party filter. Any non-zero outstanding
    /// counts, whether positive or negative.
    /// </summary>
    private static async Task<List<DocumentProjection>> OpenDocumentsAsync(
        string direction, IReadOnlyList<string> partyIds,
        IDocumentsProjectionReader reader, CancellationToken ct)
    {
        // Open means a reportable document with an amount outstanding.
        return (await reader.GetDocumentsAsync(
                direction,
                new DocumentFilterHint([], partyIds, null, null, true,
                    DocumentStatuses.Reportable),
                ct))
            .Where(d => d.Direction == direction
                        && DocumentStatuses.Reportable.Contains(d.Status)
                        && d.Outstanding != 0)
            .Where(d => partyIds.Count == 0 || partyIds.Contains(d.PartyId))
            .ToList();
    }

    /// <summary>
    /// The hint asks only for the one id, and the result is re-checked for the same id and
    /// direction. The not-found error names the matching list tool for the direction.
    /// </summary>
    private static async Task<DocumentProjection> RequireDocumentAsync(
        string direction, string id, IDocumentsProjectionReader reader, CancellationToken ct)
    {
        var document = (await reader.GetDocumentsAsync(
                direction, DocumentFilterHint.None with { Ids = new[] { id } }, ct))
            .FirstOrDefault(d => d.Id == id && d.Direction == direction);

        return document ?? throw ReferencePaging.NotFound(
            "invoice", id, direction == "payable" ? "payables_list_invoices" : "receivables_list_invoices");
    }

    /// <summary>
    /// Ages invoices by days past due into five buckets. For example, a document due 45 days before
    /// today gives days = 45 and lands in bucket 2 (31 to 60); a future due date gives days &lt;= 0
    /// and lands in bucket 0. Credit notes go to the credit column, and the total is the bucket sum
    /// minus credit, so buckets of 100 and 50 with credit 30 give 120. The documents list comes
    /// from a GroupBy group and is never empty, so documents[0] supplies the party name and base
    /// currency.
    /// </summary>
    private static AgedRow Age(
        string partyId, string currency, List<DocumentProjection> documents, DateOnly today)
    {
        var buckets = new (decimal, decimal)[5];
        var credit = (0m, 0m);

        foreach (var d in documents)
        {
            // Credit notes are not aged: they reduce the row's total and are shown in
            // their own column.
            if (d.DocumentType == "credit_note")
            {
                credit = (credit.Item1 + d.Outstanding, credit.Item2 + d.OutstandingBase);
                continue;
            }

            var due = d.DueDate ?? d.IssueDate;
            var days = today.DayNumber - due.DayNumber;
            var bucket = days <= 0 ? 0 : days <= 30 ? 1 : days <= 60 ? 2 : days <= 90 ? 3 : 4;
            buckets[bucket] = (buckets[bucket].Item1 + d.Outstanding, buckets[bucket].Item2 + d.OutstandingBase);
        }

        var total = (
            buckets.Sum(b => b.Item1) - credit.Item1,
            buckets.Sum(b => b.Item2) - credit.Item2);

        return new AgedRow(partyId, documents[0].PartyName, currency, documents[0].BaseCurrency,
            buckets, credit, total);
    }

    /// <summary>
    /// Values follow the order of groupBy. A line dimension with no line or no value gets an empty
    /// id, and any name other than party, product or account is treated as department.
    /// </summary>
    private static List<DimensionValue> Dimensions(
        IReadOnlyList<string> groupBy, DocumentProjection d, DocumentLineProjection? l)
    {
        return groupBy.Select(g => g switch
        {
            "party" => new DimensionValue(g, d.PartyId, d.PartyName),
            "product" => new DimensionValue(g, l?.ProductId ?? "", l?.ProductLabel),
            "account" => new DimensionValue(g, l?.AccountId ?? "", l?.AccountLabel),
            _ => new DimensionValue(g, l?.DepartmentId ?? "", l?.DepartmentLabel)
        }).ToList();
    }

    /// <summary>
    /// Every type other than "credit_note" is referenced as "invoice".
    /// </summary>
    private static string DocumentEntity(DocumentProjection d) =>
        d.DocumentType == "credit_note" ? "credit_note" : "invoice";

    /// <summary>
    /// An order reference is built only when OrderId is set, and the order id also serves as its
    /// label.
    /// </summary>
    private static Invoice ToInvoice(string connectionId, DocumentProjection d) => new(
        d.Id,
        new SourceRef(connectionId, d.EntityType, d.SourceId),
        d.UpdatedUtc,
        d.Number,
        d.Reference,
        new EntityRef(d.PartyId, "party", d.PartyName),
        d.Direction,
        d.DocumentType,
        ReferencePaging.Iso(d.IssueDate),
        ReferencePaging.Iso(d.DueDate),
        ReferencePaging.Iso(d.PostedDate),
        d.Status,
        d.SourceStatus,
        d.Currency,
        d.BaseCurrency,
        ReferencePaging.Rate(d.ExchangeRate),
        DualAmount.Of(d.Net, d.NetBase),
        DualAmount.Of(d.Tax, d.TaxBase),
        DualAmount.Of(d.Gross, d.GrossBase),
        DualAmount.Of(d.Outstanding, d.OutstandingBase),
        d.OrderId is { } orderId ? new EntityRef(orderId, "order", orderId) : null,
        d.LineCount);

    /// <summary>
    /// When no base amount is given, the base discount falls back to the document-currency
    /// discount. The line's gross is computed here as net plus tax in each currency.
    /// </summary>
    private static InvoiceLine ToLine(
        string connectionId, DocumentLineProjection l, DocumentProjection d) => new(
        l.Id,
        new SourceRef(connectionId, l.EntityType, l.SourceId),
        l.UpdatedUtc,
        new EntityRef(d.Id, DocumentEntity(d), d.Number),
        l.LineNumber,
        l.ProductId is { } productId ? new EntityRef(productId, "product", l.ProductLabel) : null,
        l.Description,
        Quantity.Of(l.Quantity, l.Unit),
        DualAmount.Of(l.UnitPrice, l.UnitPriceBase),
        l.Discount is { } discount ? DualAmount.Of(discount, l.DiscountBase ?? discount) : null,
        DualAmount.Of(l.Net, l.NetBase),
        DualAmount.Of(l.Tax, l.TaxBase),
        DualAmount.Of(l.Net + l.Tax, l.NetBase + l.TaxBase),
        l.AccountId is { } accountId ? new EntityRef(accountId, "account", l.AccountLabel) : null,
        l.TaxCode);

    /// <summary>
    /// Links the payment and the document by their own entity types and labels. Reversed
    /// allocations are kept and flagged rather than left out.
    /// </summary>
    private static Allocation ToAllocation(string connectionId, AllocationProjection a) => new(
        a.Id,
        new SourceRef(connectionId, a.EntityType, a.SourceId),
        a.UpdatedUtc,
        new EntityRef(a.PaymentId, a.PaymentEntityType, a.PaymentLabel),
        new EntityRef(a.DocumentId, a.DocumentEntityType, a.DocumentLabel),
        ReferencePaging.Iso(a.AllocationDate),
        a.Currency,
        a.BaseCurrency,
        ReferencePaging.Rate(a.ExchangeRate),
        DualAmount.Of(a.Amount, a.AmountBase),
        a.Reversed);
}
