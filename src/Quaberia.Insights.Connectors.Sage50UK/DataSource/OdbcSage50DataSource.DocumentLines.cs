/*
 * Streams receivable and purchase document lines into DocumentLineProjection records for an
 * incremental sync, stopping early when the pre-check on the invoice and audit tables reports
 * nothing newer than the watermark. Sales documents are built from the sales audit first, and
 * invoice items and carriage charges are joined to them by source id. Output comes in a fixed
 * order: item lines grouped by invoice, then one carriage line per invoice with carriage, then
 * purchase lines from the purchase splits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Quaberia.Insights.Connectors.Sdk;
using System.Data.Odbc;
using Microsoft.Win32;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

/// <summary>
/// The Sage 50 UK company adapter, read entirely through an ODBC connection
/// with <see cref="OdbcConnection"/> queries.
/// </summary>
public sealed partial class OdbcSage50DataSource :
    ICompanyDataSource,
    IPartiesDataSource,
    ICatalogDataSource,
    IDocumentsDataSource,
    IInventoryDataSource,
    IProcurementDataSource,
    ISalesOrdersDataSource
{
    /// <summary>
    /// A null watermark disables every timestamp filter, so each line whose document is found is
    /// yielded.
    /// </summary>
    public async IAsyncEnumerable<DocumentLineProjection> GetDocumentLinesAsync(
        DateTime? watermarkUtc,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!await AnyModifiedSinceAsync(watermarkUtc, ct, new[] { "INVOICE", "INVOICE_ITEM", "AUDIT_HEADER", "AUDIT_SPLIT" }))
            yield break;

        var audit = await FetchSalesAuditAsync(ct);
        // The documents are fetched from the audit rows, so this call depends on the audit fetch
        // above.
        var documents = await FetchDocumentsAsync(audit, ct);
        // ToDictionary throws if two documents share a SourceId, and the ordinal comparer means
        // keys must match the invariant-culture invoice number strings exactly.
        var documentsBySourceId = documents.ToDictionary(d => d.SourceId, StringComparer.Ordinal);

        // The ORDER BY keeps items sorted by item number within each invoice, which the line
        // indexes below rely on.
        var items = await QueryAsync(ct,
            "SELECT INVOICE_NUMBER, ITEM_NUMBER, STOCK_CODE, DESCRIPTION, QUANTITY, UNIT_OF_SALE, FOREIGN_UNIT_PRICE, FOREIGN_DISCOUNT_AMOUNT, DISCOUNT_AMOUNT, FOREIGN_NET_AMOUNT, NET_AMOUNT, FOREIGN_TAX_AMOUNT, TAX_AMOUNT, NOMINAL_CODE, DEPT_NUMBER, DEPT_NAME, TAX_CODE, RECORD_MODIFY_DATE FROM INVOICE_ITEM WHERE RECORD_DELETED = 0 ORDER BY INVOICE_NUMBER, ITEM_NUMBER",
            reader => (
                InvoiceNumber: reader.GetInt32(0).ToString(CultureInfo.InvariantCulture),
                ItemNumber: ReadInt(reader, 1),
                StockCode: Str(reader, 2),
                Description: Str(reader, 3),
                Quantity: Num(reader, 4),
                Unit: Str(reader, 5),
                UnitPrice: Dec(reader, 6),
                ForeignDiscount: Dec(reader, 7),
                Discount: Dec(reader, 8),
                ForeignNet: Dec(reader, 9),
                Net: Dec(reader, 10),
                ForeignTax: Dec(reader, 11),
                Tax: Dec(reader, 12),
                NominalCode: Str(reader, 13),
                DeptNumber: ReadInt(reader, 14),
                DeptName: Str(reader, 15),
                TaxCode: Str(reader, 16),
                ModifiedUtc: reader.IsDBNull(17) ? (DateTime?)null : ToUtc(reader.GetDateTime(17))));

        // Items whose invoice has no built document are skipped entirely.
        foreach (var group in items.GroupBy(i => i.InvoiceNumber))
        {
            if (!documentsBySourceId.TryGetValue(group.Key, out var document))
                continue;

            var lineIndex = 0;
            foreach (var item in group)
            {
                ct.ThrowIfCancellationRequested();
                lineIndex++;

                // The value is compared to the watermark and also emitted as the line's modified
                // time.
                var modifiedUtc = Max(item.ModifiedUtc, document.UpdatedUtc);
                if (watermarkUtc.HasValue && modifiedUtc <= watermarkUtc)
                    continue;

                // The id pads the item number to four digits (item 7 gives "…:0007"), while the
                // source key keeps it unpadded ("…:7"). The description falls back to the stock
                // code, then to an empty string. Both discounts are null whenever the foreign
                // discount is zero, even if the base discount is not.
                yield return new DocumentLineProjection(
                    $"{document.Id}:{item.ItemNumber:0000}",
                    "invoice_item",
                    $"{document.SourceId}:{item.ItemNumber}",
                    "receivable",
                    document.Id,
                    lineIndex,
                    item.StockCode,
                    item.StockCode == null ? null : item.Description,
                    item.Description ?? item.StockCode ?? "",
                    item.Quantity,
                    item.Unit ?? "each",
                    item.UnitPrice,
                    Base(item.UnitPrice, document.ExchangeRate),
                    item.ForeignDiscount != 0m ? item.ForeignDiscount : (decimal?)null,
                    item.ForeignDiscount != 0m ? item.Discount : (decimal?)null,
                    item.ForeignNet,
                    item.Net,
                    item.ForeignTax,
                    item.Tax,
                    item.NominalCode,
                    null,
                    item.DeptNumber == 0 ? null : item.DeptNumber.ToString(CultureInfo.InvariantCulture),
                    item.DeptName,
                    item.TaxCode,
                    modifiedUtc);
            }
        }

        // Only invoices with a non-zero carriage net are read, and Math.Abs makes every carriage
        // amount positive whatever sign is stored.
        var carriage = await QueryAsync(ct,
            "SELECT INVOICE_NUMBER, FOREIGN_CARR_NET, CARR_NET, FOREIGN_CARR_TAX, CARR_TAX, CARR_NOM_CODE, CARR_DEPT_NUMBER, CARR_DEPT_NAME, CARR_TAX_CODE FROM INVOICE WHERE RECORD_DELETED = 0 AND CARR_NET <> 0",
            reader => (
                InvoiceNumber: reader.GetInt32(0).ToString(CultureInfo.InvariantCulture),
                ForeignNet: Math.Abs(Dec(reader, 1)),
                Net: Math.Abs(Dec(reader, 2)),
                ForeignTax: Math.Abs(Dec(reader, 3)),
                Tax: Math.Abs(Dec(reader, 4)),
                NominalCode: Str(reader, 5),
                DeptNumber: ReadInt(reader, 6),
                DeptName: Str(reader, 7),
                TaxCode: Str(reader, 8)));

        foreach (var charge in carriage)
        {
            if (!documentsBySourceId.TryGetValue(charge.InvoiceNumber, out var document))
                continue;

            // This query reads no modify date, so the watermark filter uses only the document's
            // own timestamp.
            if (watermarkUtc.HasValue && document.UpdatedUtc <= watermarkUtc)
                continue;

            // Carriage is the last line: the document's line count already counts it (line 1 when
            // the count is null), so with three item lines it sits at line 4.
            yield return new DocumentLineProjection(
                document.Id + ":carriage",
                "invoice_carriage",
                document.SourceId + ":carriage",
                "receivable",
                document.Id,
                document.LineCount ?? 1,
                null,
                null,
                "Carriage",
                1m,
                "each",
                charge.ForeignNet,
                charge.Net,
                null,
                null,
                charge.ForeignNet,
                charge.Net,
                charge.ForeignTax,
                charge.Tax,
                charge.NominalCode,
                null,
                charge.DeptNumber == 0 ? null : charge.DeptNumber.ToString(CultureInfo.InvariantCulture),
                charge.DeptName,
                charge.TaxCode,
                document.UpdatedUtc);
        }

        // The purchase documents are built from these splits, so the splits must be fetched first.
        var purchaseSplits = await FetchPurchaseSplitsAsync(ct);
        var purchaseDocuments = await FetchPurchaseDocumentsAsync(purchaseSplits, ct);

        // The same watermark is passed through, and the purchase lines come after all sales item
        // and carriage lines.
        foreach (var line in PurchaseLines(purchaseSplits, purchaseDocuments, watermarkUtc))
            yield return line;
    }
}
