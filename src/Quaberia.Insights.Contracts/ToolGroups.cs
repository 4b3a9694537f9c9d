/*
 * Lowercase names for the seven tool groups. Catalog has the same value as CatalogToolGroup.Name,
 * which the catalog tool definitions carry.
 */
namespace Quaberia.Insights.Contracts;

public static class ToolGroups
{
    public const string Inventory = "inventory";
    public const string Parties = "parties";
    public const string Catalog = "catalog";
    public const string Receivables = "receivables";
    public const string Payables = "payables";
    public const string SalesOrders = "sales_orders";
    public const string Procurement = "procurement";
}
