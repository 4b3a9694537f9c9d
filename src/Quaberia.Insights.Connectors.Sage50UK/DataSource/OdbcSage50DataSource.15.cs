using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

// Reads Sage 50 through its ODBC driver.
public sealed partial class OdbcSage50DataSource : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
}
