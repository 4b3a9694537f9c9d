/*
 * Reads Sage 50 purchase data over ODBC and turns it into connector projections: supplier invoices
 * and credit notes from audit headers, their split lines, purchase orders with line counts and a
 * derived status, and goods receipts built through a shared helper. FetchPurchaseDocumentsAsync
 * has to produce the documents before PurchaseLines runs, because each split is attached to its
 * header through the document's SourceId. Both fetchers map a numeric currency to a code, use the
 * base currency when no code is found, and use a rate of 1 when the stored rate is not positive.
 * Supplier account references get an "s:" prefix.
 */
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource
    : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource,
      IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    /// <summary>
    /// The splits are only used here to count lines per header, so a header with three splits gets
    /// a line count of 3 and a header with none gets 0.
    /// </summary>
    private async Task<List<DocumentProjection>> FetchPurchaseDocumentsAsync(List<PurchaseSplit> splits, CancellationToken ct)
    {
        // When no base currency can be read, "GBP" is used, both as the base currency and as the
        // document currency for any currency number missing from the code map.
        var baseCurrency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        var currencies = await GetCurrencyCodesAsync(ct);
        var lineCounts = splits.GroupBy(s => s.Header).ToDictionary(g => g.Key, g => g.Count());
        // DistinctBy keeps the first row for each account reference, so ToDictionary cannot throw
        // on duplicate supplier rows; a null reference becomes the "" key.
        var names = (await QueryAsync(ct,
                "SELECT ACCOUNT_REF, NAME FROM PURCHASE_LEDGER",
                reader => (Ref: Str(reader, 0) ?? "", Name: Str(reader, 1))))
            .DistinctBy(s => s.Ref).ToDictionary(s => s.Ref, s => s.Name);

        // Amounts are stored as absolute values, so credit notes read as positive and only the
        // document type shows the direction. Status is chosen in order: deleted gives "void", zero
        // outstanding gives "paid", outstanding below gross gives "part_paid", and anything else
        // gives "posted"; for example gross 120 with 40 outstanding is "part_paid", while 120
        // outstanding is "posted". Deleted documents get no posting date and zero outstanding
        // amounts.
        return (await QueryAsync(ct,
            // Supplier invoices (PI) and credit notes (PC), one header per
            // document.
            "SELECT HEADER_NUMBER, TYPE, ACCOUNT_REF, INV_REF, DATE, DUE_DATE, CURRENCY, FOREIGN_RATE, FOREIGN_NET_AMOUNT, NET_AMOUNT, FOREIGN_TAX_AMOUNT, TAX_AMOUNT, FOREIGN_GROSS_AMOUNT, GROSS_AMOUNT, FOREIGN_OUTSTANDING, OUTSTANDING, DELETED_FLAG, RECORD_MODIFY_DATE FROM AUDIT_HEADER WHERE TYPE = 'PI' OR TYPE = 'PC' ORDER BY HEADER_NUMBER",
            reader => (
                Header: reader.GetInt32(0),
                Credit: Str(reader, 1) == "PC",
                Account: Str(reader, 2) ?? "",
                Ref: Str(reader, 3),
                Date: DateOnly.FromDateTime(reader.GetDateTime(4)),
                Due: reader.IsDBNull(5) ? (DateOnly?)null : DateOnly.FromDateTime(reader.GetDateTime(5)),
                Currency: ReadInt(reader, 6),
                Rate: Num(reader, 7),
                NetTransaction: Math.Abs(Dec(reader, 8)),
                NetBase: Math.Abs(Dec(reader, 9)),
                TaxTransaction: Math.Abs(Dec(reader, 10)),
                TaxBase: Math.Abs(Dec(reader, 11)),
                GrossTransaction: Math.Abs(Dec(reader, 12)),
                GrossBase: Math.Abs(Dec(reader, 13)),
                OutstandingTransaction: Math.Abs(Dec(reader, 14)),
                OutstandingBase: Math.Abs(Dec(reader, 15)),
                Deleted: ReadInt(reader, 16) != 0,
                Modified: reader.IsDBNull(17) ? (DateTime?)null : ToUtc(reader.GetDateTime(17)))))
            .Select(r => new DocumentProjection("p:" + r.Header.ToString(CultureInfo.InvariantCulture), "audit_header", r.Header.ToString(CultureInfo.InvariantCulture),
                "payable", r.Header.ToString(CultureInfo.InvariantCulture), "s:" + r.Account,
                names.GetValueOrDefault(r.Account), r.Credit ? "credit_note" : "invoice", r.Date,
                r.Due, r.Deleted ? null : r.Date,
                r.Deleted ? "void" : r.OutstandingTransaction == 0 ? "paid"
                    : r.OutstandingTransaction < r.GrossTransaction ? "part_paid" : "posted",
                r.Deleted ? "deleted" : null,
                currencies.GetValueOrDefault(r.Currency) ?? baseCurrency, baseCurrency,
                r.Rate > 0 ? r.Rate : 1, r.NetTransaction, r.NetBase, r.TaxTransaction, r.TaxBase,
                r.GrossTransaction, r.GrossBase, r.Deleted ? 0 : r.OutstandingTransaction, r.Deleted ? 0 : r.OutstandingBase, null,
                lineCounts.GetValueOrDefault(r.Header), r.Modified, r.Ref, false))
            .ToList();
    }

    /// <summary>The purchase splits' lines, headered by their header document.
    /// A line is emitted when its own change or its header's is past the
    /// watermark.</summary>
    private static IEnumerable<DocumentLineProjection> PurchaseLines(
        List<PurchaseSplit> splits, List<DocumentProjection> documents, DateTime? watermarkUtc)
    {
        // int.Parse expects SourceId to be the bare header number, as FetchPurchaseDocumentsAsync
        // sets it; two documents with the same SourceId would make ToDictionary throw.
        var byHeader = documents.ToDictionary(d => int.Parse(d.SourceId, CultureInfo.InvariantCulture));
        foreach (var group in splits.GroupBy(s => s.Header))
        {
            // Splits whose header has no matching document are skipped, along with all their
            // lines.
            if (!byHeader.TryGetValue(group.Key, out var document))
                continue;

            // Numbering restarts at 1 for each header and follows the order in which the splits
            // arrive.
            var lineNumber = 0;
            foreach (var split in group)
            {
                // The counter goes up before the watermark check, so a line keeps the same number
                // whether or not earlier lines in the header were filtered out.
                lineNumber++;
                // Taking the later of the split's and the header's change time means an edit to
                // the header sends all of its lines again.
                var modified = Max(split.ModifiedUtc, document.UpdatedUtc);
                // With no watermark every line is emitted; otherwise only lines changed strictly
                // after it.
                if (watermarkUtc is { } watermark && modified <= watermark)
                    continue;

                // The line id joins the document id and split number, such as "p:15:42". Each
                // split becomes one line with quantity 1 and unit "each", priced at its net
                // amount. A department of 0 gives no department id.
                yield return new DocumentLineProjection(
                    document.Id + ":" + split.Split, "audit_split", split.Split.ToString(CultureInfo.InvariantCulture),
                    "payable", document.Id, lineNumber, null, null, split.Details ?? "", 1, "each",
                    split.Net, split.NetBase, null, null,
                    split.Net, split.NetBase, split.Tax, split.TaxBase,
                    split.Nominal, null, split.Dept != 0 ? split.Dept.ToString(CultureInfo.InvariantCulture) : null,
                    split.DeptName, split.TaxCode, modified);
            }
        }
    }

    /// <summary>
    /// Passes the watermark through to ReadPurchaseOrdersAsync unchanged.
    /// </summary>
    public IAsyncEnumerable<PurchaseOrderProjection> GetPurchaseOrdersModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => ReadPurchaseOrdersAsync(watermarkUtc, ct);

    /// <summary>
    /// The lines keep the "po:" id of their header from FetchPurchaseOrdersAsync.
    /// </summary>
    public IAsyncEnumerable<PurchaseOrderLineProjection> GetPurchaseOrderLinesModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => ReadPurchaseOrderLinesAsync(watermarkUtc, ct);

    /// <summary>
    /// Passes the watermark through to FetchGoodsReceiptsAsync unchanged.
    /// </summary>
    public IAsyncEnumerable<GoodsReceiptProjection> GetGoodsReceiptsModifiedSinceAsync(DateTime? watermarkUtc, CancellationToken ct)
        => FetchGoodsReceiptsAsync(watermarkUtc, ct);

    /// <summary>
    /// With no order, the order id, order number and supplier name stay null. The received time is
    /// midnight at the start of the receipt date, passed through ToUtc, and the status is always
    /// "received".
    /// </summary>
    private static GoodsReceiptProjection Receipt(
        string id, string entityType, string sourceId, string number,
        PurchaseOrderProjection? order, string account, DateOnly date,
        IReadOnlyList<GoodsReceiptLineProjection> lines, DateTime? modifiedUtc)
        => new(id, entityType, sourceId, number,
            order?.Id, order?.Number,
            "s:" + account, order?.SupplierName, null, null,
            ToUtc(date.ToDateTime(TimeOnly.MinValue)), date, "received", null, lines, modifiedUtc);

    /// <summary>
    /// Unlike purchase documents, order amounts keep the sign they have in the source.
    /// </summary>
    private async Task<List<PurchaseOrderProjection>> FetchPurchaseOrdersAsync(CancellationToken ct)
    {
        var baseCurrency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        var currencies = await GetCurrencyCodesAsync(ct);
        // Only undeleted items are counted, so an order whose items are all deleted gets a line
        // count of 0.
        var lineCounts = (await QueryAsync(ct,
                "SELECT ORDER_NUMBER, COUNT(*) FROM POP_ITEM WHERE RECORD_DELETED = 0 GROUP BY ORDER_NUMBER",
                reader => (Order: reader.GetInt32(0), Count: ReadInt(reader, 1))))
            .ToDictionary(c => c.Order, c => c.Count);
        return (await QueryAsync(ct,
            "SELECT ORDER_NUMBER, ORDER_DATE, DELIVERY_DATE, ORDER_STATUS, DELIVERY_STATUS, ACCOUNT_REF, NAME, CURRENCY, FOREIGN_RATE, FOREIGN_INVOICE_NET, INVOICE_NET, FOREIGN_INVOICE_TAX, INVOICE_TAX, RECORD_MODIFY_DATE FROM PURCHASE_ORDER WHERE RECORD_DELETED = 0 ORDER BY ORDER_NUMBER",
            reader => (
                Order: reader.GetInt32(0),
                Date: DateOnly.FromDateTime(reader.GetDateTime(1)),
                Required: OptionalDate(reader, 2),
                OrderStatus: Str(reader, 3) ?? "",
                DeliveryStatus: Str(reader, 4) ?? "",
                Account: Str(reader, 5) ?? "",
                Name: Str(reader, 6),
                Currency: ReadInt(reader, 7),
                Rate: Num(reader, 8),
                NetTransaction: Dec(reader, 9),
                NetBase: Dec(reader, 10),
                TaxTransaction: Dec(reader, 11),
                TaxBase: Dec(reader, 12),
                Modified: reader.IsDBNull(13) ? (DateTime?)null : ToUtc(reader.GetDateTime(13)))))
            .Select(r =>
            {
                // The order number serves as both the source id and the document number, while the
                // projection id adds the "po:" prefix.
                var id = r.Order.ToString(CultureInfo.InvariantCulture);
                // For example, "On Order" with no delivery status maps to "open", while "On Order"
                // with "Part" maps to "part_received". The notes join the non-empty statuses with
                // ": ", giving "On Order: Part", and are null when both statuses are empty.
                var status = PurchaseOrderStatus(r.OrderStatus, r.DeliveryStatus);
                // Sage carries two status streams: the order status and the
                // delivery status. Both source strings stay whole in the notes.
                return new PurchaseOrderProjection(
                    "po:" + id, "purchase_order", id, id,
                    "s:" + r.Account, r.Name,
                    r.Date, r.Required, null, null,
                    status, string.Join(": ", new[] { r.OrderStatus, r.DeliveryStatus }.Where(s => s.Length > 0)) is { Length: > 0 } notes ? notes : null,
                    currencies.GetValueOrDefault(r.Currency) ?? baseCurrency, baseCurrency,
                    r.Rate > 0 ? r.Rate : 1, r.NetTransaction, r.NetBase, r.TaxTransaction, r.TaxBase,
                    lineCounts.GetValueOrDefault(r.Order), r.Modified);
            })
            .ToList();
    }

    /// <summary>
    /// Cancelled and delivery states win over the order status; combinations
    /// not recognised fall through to "other".
    /// </summary>
    internal static string PurchaseOrderStatus(string orderStatus, string deliveryStatus)
    => orderStatus.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase) || deliveryStatus.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase) ? "cancelled"
        : deliveryStatus switch
        {
            "Complete" => "received",
            "Part" => "part_received",
            _ => orderStatus switch
            {
                "On Order" => deliveryStatus == "" ? "open" : "other",
                "" => deliveryStatus == "" ? "draft" : "other",
                _ => "other"
            }
        };
}
