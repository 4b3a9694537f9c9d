/*
 * Streams sales and purchase documents from this ODBC data source. A change check on two tables
 * decides whether any work happens. If it passes, sales audit rows and purchase splits are
 * fetched, each set is turned into documents, and the results are emitted sales first, then
 * filtered against the watermark.
 */
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource
{
    public sealed partial class OdbcSage50DataSource
        : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource,
          IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource,
          ISalesOrdersDataSource
    {
        /// <summary>Streams sales and purchase documents. Nothing is read
        /// when neither INVOICE nor AUDIT_HEADER changed since the watermark;
        /// otherwise only documents updated after it are returned.</summary>
        public async IAsyncEnumerable<DocumentProjection> GetDocumentsAsync(
            DateTime? watermarkUtc = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken ct = default)
        {
            if (!await AnyModifiedSinceAsync(
                    watermarkUtc, ct, new[] { "INVOICE", "AUDIT_HEADER" }))
            {
                yield break;
            }
            // All four fetches are awaited before the first yield, so no document is emitted until
            // every source query has finished.
            var salesAudit = await FetchSalesAuditAsync(ct);
            var purchaseSplits = await FetchPurchaseSplitsAsync(ct);
            var purchaseDocuments = await FetchPurchaseDocumentsAsync(purchaseSplits, ct);
            var salesDocuments = await FetchDocumentsAsync(salesAudit, ct);
            foreach (var document in salesDocuments.Concat(purchaseDocuments))
            {
                // The comparison is strict: with a watermark of 10:00, a document updated at
                // exactly 10:00 is skipped. With no watermark, every document passes.
                if (watermarkUtc.HasValue && !(document.UpdatedUtc > watermarkUtc))
                {
                    continue;
                }
                yield return document;
            }
        }
    }
}
