/*
 * Builds goods-receipt records from two Sage 50 sources and streams those changed since a
 * watermark. Purchase orders and their lines are loaded first, so that receipt rows can be linked
 * to an order and to order lines. GRN_ITEM rows are grouped into one receipt per GRN number, and
 * STOCK_TRAN goods-in rows are grouped per order and day. Both sets are collected in one list and
 * filtered against the watermark only at the end.
 */
namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;
using Quaberia.Insights.Contracts;

using System.Data.Odbc;
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;

public sealed partial class OdbcSage50DataSource :
    ICompanyDataSource,
    IPartiesDataSource,
    ICatalogDataSource,
    IDocumentsDataSource,
    IInventoryDataSource,
    IProcurementDataSource,
    ISalesOrdersDataSource
{
    public async IAsyncEnumerable<GoodsReceiptProjection> FetchGoodsReceiptsAsync(DateTime? watermarkUtc, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // When neither table reports a change, the stream ends here, before any order or receipt
        // query runs.
        var changed = await AnyModifiedSinceAsync(watermarkUtc, ct, "GRN_ITEM", "STOCK_TRAN");
        if (!changed) yield break;

        var orders = (await FetchPurchaseOrdersAsync(ct)).ToDictionary(o => o.SourceId, StringComparer.Ordinal);
        // A lookup returns an empty sequence for an order with no lines, so the later indexing by
        // order Id never throws.
        var lines = (await FetchPurchaseOrderLinesAsync(orders.Values.ToArray(), ct)).ToLookup(l => l.PurchaseOrderId);

        var grnItems = await QueryAsync(ct,
            "SELECT GRN_NUMBER, ORDER_NUMBER, ORDER_ITEM, ACCOUNT_REF, STOCK_CODE, DATE, QTY_RECEIVED, RECORD_MODIFY_DATE " +
            "FROM GRN_ITEM WHERE RECORD_DELETED = 0 ORDER BY GRN_NUMBER, ITEM_NUMBER",
            reader =>
            {
                var grnNo = ReadInt(reader, 0);
                // The order number becomes an invariant-culture string, for example 1042 to
                // "1042", so it can match the ordinal SourceId keys of the orders dictionary.
                var orderRef = ReadInt(reader, 1).ToString(CultureInfo.InvariantCulture);
                var orderItem = ReadInt(reader, 2);
                // A null account is turned into an empty string.
                var account = Str(reader, 3) ?? "";
                var stockCode = Str(reader, 4);
                var date = DateOnly.FromDateTime(reader.GetDateTime(5));
                var qty = Num(reader, 6);
                // A null modify date stays null, and Max later skips it.
                DateTime? modified = reader.IsDBNull(7) ? null : ToUtc(reader.GetDateTime(7));
                return (grnNo, orderRef, orderItem, account, stockCode, date, qty, modified);
            });

        var grnManualLines = await QueryAsync(ct,
            "SELECT REFERENCE_NUMERIC, STOCK_CODE, DATE, QUANTITY, RECORD_MODIFY_DATE " +
            "FROM STOCK_TRAN WHERE TYPE = 'GI' AND RECORD_DELETED = 0 ORDER BY TRAN_NUMBER",
            reader =>
            {
                var reference = ReadInt(reader, 0).ToString(CultureInfo.InvariantCulture);
                var stockCode = Str(reader, 1);
                var date = DateOnly.FromDateTime(reader.GetDateTime(2));
                var qty = Num(reader, 3);
                DateTime? modified = reader.IsDBNull(4) ? null : ToUtc(reader.GetDateTime(4));
                return (reference, stockCode, date, qty, modified);
            });

        var receipts = new List<GoodsReceiptProjection>();
        // GroupBy keeps first-appearance order, so receipts follow the GRN_NUMBER ordering of the
        // query.
        foreach (var group in grnItems.GroupBy(r => r.grnNo))
        {
            var grnNo = group.Key.ToString(CultureInfo.InvariantCulture);
            // Resolve the PO from the line records: only when all lines
            // share one order reference is the receipt linked to it.
            var distinctOrderRefs = group.Select(r => r.orderRef).Distinct().ToList();
            // If the lines carry "7" and "7", the receipt is linked to order "7". If they carry
            // "7" and "9", or the order is unknown, the link is null.
            var resolved = distinctOrderRefs.Count == 1
                ? orders.GetValueOrDefault(distinctOrderRefs[0])
                : null;
            var account = group.First().account;
            var lineItems = new List<GoodsReceiptLineProjection>();
            // Each line is tied to its order line, "po:<order>:<item>", so the line's own due date and
            // unit come with it.
            lineItems.AddRange(group.Select(new GoodsReceiptMapper { lines = lines }.MapGoodsReceiptLine));
            // UpdatedUtc is the latest non-null modify date of the group, or null if every row
            // lacks one.
            receipts.Add(Receipt(
                $"grn:{grnNo}", "grn_item", grnNo, grnNo, resolved, account,
                group.First().date,
                lineItems,
                group.Max(r => r.modified)));
        }

        // Any order with at least one GRN line gets its receipts from GRN_ITEM alone, and its GI
        // rows are left out below.
        var withGrn = grnItems.Select(r => r.orderRef).ToHashSet(StringComparer.Ordinal);

        // STOCK_TRAN GI = goods-in booked against an order without a GRN;
        // lines are matched to the order's lines by SKU. Grouped by order + day.
        foreach (var group in grnManualLines.Where(r => orders.ContainsKey(r.reference) && !withGrn.Contains(r.reference)).GroupBy(r => (r.reference, r.date)))
        {
            var order = orders[group.Key.reference];
            var orderLines = lines[order.Id].ToList();
            // Each stock code takes the first order line with the same SKU. Rows with no SKU match
            // are dropped.
            var matched = group
                .Select(r => (r, prLine: orderLines.FirstOrDefault(l => l.Sku is not null && l.Sku == r.stockCode)))
                .Where(x => x.prLine is not null)
                .ToList();
            if (matched.Count == 0) continue;

            // An order with SourceId "1042" gets a key of "1042:" followed by the day in yyyyMMdd
            // form, so several GI rows on one day share a receipt.
            var sourceId = $"{order.SourceId}:{group.Key.date:yyyyMMdd}";
            receipts.Add(Receipt(
                $"gi:{sourceId}", "stock_tran", sourceId, null, order, order.SupplierId[2..], group.Key.date,
                [.. matched.Select(x => new GoodsReceiptLineProjection(x.prLine!.Id, x.prLine.ProductId, x.r.qty, x.prLine.Unit))],
                matched.Max(x => x.r.modified)));
        }

        foreach (var receipt in receipts)
        {
            ct.ThrowIfCancellationRequested();
            // With a watermark set, a receipt is yielded only if it was updated strictly after it.
            // A null UpdatedUtc fails the comparison and is skipped.
            if (watermarkUtc.HasValue && !(receipt.UpdatedUtc > watermarkUtc)) continue;
            yield return receipt;
        }
    }
}
