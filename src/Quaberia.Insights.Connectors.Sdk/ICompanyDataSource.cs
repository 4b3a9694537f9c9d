using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;
using Quaberia.Insights.Connectors.Sdk.Parties;

namespace Quaberia.Insights.Connectors.Sdk;

// The per-connector backend counterpart for the company read: its profile and base currency.
public interface ICompanyDataSource
{
    /// <summary>
    /// Both company reads are one-shot values, with no watermark or streaming.
    /// </summary>
    Task<CompanyProfileRecord> GetCompanyProfileAsync(CancellationToken ct);
    /// <summary>
    /// Base currency is the company's accounting currency.
    /// </summary>
    Task<string> GetBaseCurrencyAsync(CancellationToken ct);
}
