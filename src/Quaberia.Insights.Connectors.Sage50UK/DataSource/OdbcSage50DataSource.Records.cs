/*
 * Defines the record shapes the ODBC Sage 50 data source uses for sales audit rows and purchase
 * splits, and lets an Amounts value be unpacked into its six decimals in one positional
 * assignment.
 */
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
    internal sealed partial record Amounts
    {
        /// <summary>
        /// Callers must unpack in this order, net then tax then gross, each followed by its base
        /// figure, as in var (net, netBase, tax, taxBase, gross, grossBase) = amounts.
        /// </summary>
        public void Deconstruct(out decimal Net, out decimal NetBase, out decimal Tax, out decimal TaxBase, out decimal Gross, out decimal GrossBase)
        {
            Net = this.Net;
            NetBase = this.NetBase;
            Tax = this.Tax;
            TaxBase = this.TaxBase;
            Gross = this.Gross;
            GrossBase = this.GrossBase;
        }
    }

    /// <summary>
    /// The amounts here run gross, net, tax, outstanding, each paired with its base value, so this
    /// order differs from Amounts. ModifiedUtc and Due may be null.
    /// </summary>
    internal sealed record SalesAuditRow(int Header, string Type, string Account, int InvoiceRef, DateOnly Date, decimal Gross, decimal GrossBase, decimal Net, decimal NetBase, decimal Tax, decimal TaxBase, decimal Outstanding, decimal OutstandingBase, bool Deleted, DateTime? ModifiedUtc, DateOnly? Due);

    /// <summary>
    /// Being private, this row is visible only inside OdbcSage50DataSource. ModifiedUtc may be
    /// null.
    /// </summary>
    private sealed record PurchaseSplit(int Split, int Header, string Nominal, string Details, int Dept, string DeptName, string TaxCode, decimal Net, decimal NetBase, decimal Tax, decimal TaxBase, DateTime? ModifiedUtc);
}
