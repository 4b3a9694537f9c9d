namespace Quaberia.Insights.Connectors.Sdk.SalesOrders;

/// <summary>
/// The dimension codes of the sales-order reports: the group_by values, and currency, which every
/// report row carries.
/// </summary>
public static class SalesOrderDimensions
{
    public const string Party = "party";
    public const string Product = "product";
    public const string Channel = "channel";
    public const string Warehouse = "warehouse";
    public const string Currency = "currency";
}
