using System.Data.Common;
using Quaberia.Insights.Connectors.Sdk.Documents;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource
{
    /// <summary>
    /// Sales and purchase allocations, read from AUDIT_USAGE. Each usage
    /// line's split is resolved through AUDIT_SPLIT to the header of the
    /// invoice or credit note it settles. Its cross-referenced split is
    /// resolved to the paying header, which is either a credit note or a
    /// payment/receipt.
    /// </summary>
    public async IAsyncEnumerable<AllocationProjection> EnumerateAllocationsAsync(
        DateTime? watermarkUtc,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Short-circuit when no AUDIT_USAGE row changed since the watermark.
        if (!await AnyModifiedSinceAsync(watermarkUtc, ct, "AUDIT_USAGE")
                .ConfigureAwait(false))
            yield break;

        var matches = await FetchSalesAuditAsync(ct).ConfigureAwait(false);
        var documents = await FetchDocumentsAsync(matches, ct)
            .ConfigureAwait(false);
        // Falls back to GBP when the company record gives no base currency.
        var currency = await GetBaseCurrencyAsync(ct).ConfigureAwait(false) ?? "GBP";
        var currencyCodes = await GetCurrencyCodesAsync(ct).ConfigureAwait(false);

        // When several audit headers map to the same sales document, all of them point at it.
        // Later writes for the same header replace earlier ones.
        var documentsByHeader = new Dictionary<int, DocumentProjection>();
        foreach (var document in documents)
            if (matches.TryGetValue(AuditKey(document), out var match))
                foreach (var header in match.Headers)
                    documentsByHeader[header] = document;

        // Purchase documents are keyed by their own audit header number.
        var purchaseDocuments = await FetchPurchaseDocumentsAsync(
            await FetchPurchaseSplitsAsync(ct).ConfigureAwait(false),
            ct).ConfigureAwait(false);
        // These entries come after the sales ones, so a purchase document overwrites any sales
        // entry that shares its header number. SourceId must parse as an integer, or int.Parse
        // throws.
        foreach (var document in purchaseDocuments)
            documentsByHeader[int.Parse(document.SourceId, System.Globalization.CultureInfo.InvariantCulture)] = document;

        // ToDictionary throws if a TRAN_NUMBER repeats, so each split must belong to exactly one
        // header.
        var splits = (await QueryAsync(ct,
            "SELECT TRAN_NUMBER, HEADER_NUMBER FROM AUDIT_SPLIT WHERE TYPE LIKE 'S%' OR TYPE LIKE 'P%'",
            reader => (Tran: reader.GetInt32(0), Header: reader.GetInt32(1)))
            .ConfigureAwait(false))
            .ToDictionary(s => s.Tran, s => s.Header);

        // Only the rate, currency and type of the paying header are used, so just sales and
        // purchase header types are loaded.
        var headers = (await QueryAsync(ct,
            "SELECT HEADER_NUMBER, TYPE, INV_REF, DETAILS, CURRENCY, FOREIGN_RATE FROM AUDIT_HEADER WHERE TYPE LIKE 'S%' OR TYPE LIKE 'P%'",
            reader => (Number: reader.GetInt32(0), Type: Str(reader, 1), Ref: Str(reader, 2),
                       Details: Str(reader, 3), Currency: ReadInt(reader, 4), Rate: Num(reader, 5)))
            .ConfigureAwait(false))
            .ToDictionary(h => h.Number);

        // Rows are read in usage order so the output sequence stays stable across runs.
        var rows = await QueryAsync(ct,
            "SELECT USAGE_NUMBER, TYPE, SPLIT_NUMBER, SPLIT_CROSSREF, DATE, FOREIGN_AMOUNT, AMOUNT, DELETED_FLAG, RECORD_MODIFY_DATE FROM AUDIT_USAGE ORDER BY USAGE_NUMBER",
            reader => (
                Id: reader.GetInt32(0),
                Type: Str(reader, 1),
                Tran: reader.GetInt32(2),
                Cross: reader.GetInt32(3),
                Date: DateOnly.FromDateTime(reader.GetDateTime(4)),
                Amount: Dec(reader, 5),
                AmountBase: Dec(reader, 6),
                Deleted: ReadInt(reader, 7) != 0,
                Modified: reader.IsDBNull(8) ? (DateTime?)null : ToUtc(reader.GetDateTime(8))))
            .ConfigureAwait(false);

        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            // Skip usage lines whose split links no known document, and the
            // credit note's own posting line (SI on the sales side, PI on
            // the purchase side).
            if (!splits.TryGetValue(row.Tran, out var header)
                || !documentsByHeader.TryGetValue(header, out var document)
                || (document.DocumentType == "credit_note"
                    && row.Type == (document.Direction == "payable" ? "PI" : "SI")))
                continue;

            // Lines changed at or before the watermark were already synced and are skipped, while
            // a missing modify date counts as the earliest time. When no watermark is given, every
            // row is returned. This check comes after the document lookup, so unmatched lines are
            // dropped either way.
            if (watermarkUtc.HasValue && (row.Modified ?? DateTime.MinValue) <= watermarkUtc.Value)
                continue;

            // A cross-reference that resolves to no split becomes header 0. The lookup below then
            // leaves the source tuple at its default, with a null Type and zero Rate and Currency.
            var sourceHeader = splits.TryGetValue(row.Cross, out var crossHeader) ? crossHeader : 0;
            headers.TryGetValue(sourceHeader, out var source);

            // Either the settling header is a known credit note, or it is a
            // payment/receipt described by its audit header.
            string sourceDocumentId;
            string? sourceDocumentType;
            string? sourceDocumentNumber;
            if (documentsByHeader.TryGetValue(sourceHeader, out var crediting))
            {
                sourceDocumentId = crediting.Id;
                sourceDocumentType = "credit_note";
                sourceDocumentNumber = crediting.Number;
            }
            else
            {
                // Payments have no document id of their own, so they are identified by their audit
                // header, for example "t:512".
                sourceDocumentId = $"t:{sourceHeader}";
                sourceDocumentType = "payment";
                // Without an audit header there is nothing to describe the payment by, so the
                // number stays null rather than showing a bare header.
                sourceDocumentNumber = source.Type == null
                    ? null
                    : $"{source.Type} {source.Ref ?? source.Details ?? sourceHeader.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            }
            // A zero (or missing) rate means own currency: fall back to 1.
            var rate = source.Rate > 0 ? source.Rate : 1m;

            yield return new AllocationProjection(
                Id: $"u:{row.Id}",
                EntityType: "audit_usage",
                SourceId: row.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Direction: document.Direction,
                PaymentId: sourceDocumentId,
                PaymentEntityType: sourceDocumentType,
                PaymentLabel: sourceDocumentNumber,
                DocumentId: document.Id,
                DocumentEntityType: document.DocumentType == "credit_note"
                    ? "credit_note"
                    : "invoice",
                DocumentLabel: document.Number,
                AllocationDate: row.Date,
                Currency: currencyCodes.GetValueOrDefault(source.Currency) ?? document.Currency,
                BaseCurrency: currency,
                ExchangeRate: rate,
                Amount: row.Amount,
                AmountBase: row.AmountBase,
                Reversed: row.Deleted,
                UpdatedUtc: row.Modified);
        }
    }
}
