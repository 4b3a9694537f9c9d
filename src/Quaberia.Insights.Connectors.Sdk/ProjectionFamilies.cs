/*
 * Defines the snake_case string keys for projection families, gathers every key into All, and maps
 * tool-group names to fixed subsets of those keys through ForGroup. A caller passes a tool-group
 * name and gets back one of the static group lists, or null when the name matches no case. The
 * "receivables" and "payables" names both resolve to the same documents list.
 */
namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>
/// Canonical projection-family keys, defined exactly once so every user of them
/// agrees on their spelling.
/// </summary>
public static class ProjectionFamilies
{
    /// <summary>
    /// Each value is the exact lowercase string that callers compare against, so renaming one
    /// changes the key for every user of it.
    /// </summary>
    public const string StockItems = "stock_items";
    public const string StockMovements = "stock_movements";
    public const string Lots = "lots";
    public const string Parties = "parties";
    public const string PartyActivities = "party_activities";
    public const string Products = "products";
    public const string ProductPrices = "product_prices";
    public const string Documents = "documents";
    public const string DocumentLines = "document_lines";
    public const string DocumentAllocations = "document_allocations";
    public const string SalesOrders = "sales_orders";
    public const string SalesOrderLines = "sales_order_lines";
    public const string SalesQuotes = "sales_quotes";
    public const string PurchaseOrders = "purchase_orders";
    public const string PurchaseOrderLines = "purchase_order_lines";
    public const string GoodsReceipts = "goods_receipts";

    /// <summary>The full set of all group families.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        StockItems,
        StockMovements,
        Lots,
        Parties,
        PartyActivities,
        Products,
        ProductPrices,
        Documents,
        DocumentLines,
        DocumentAllocations,
        SalesOrders,
        SalesOrderLines,
        SalesQuotes,
        PurchaseOrders,
        PurchaseOrderLines,
        GoodsReceipts,
    ];

    /// <summary>
    /// The minimal projection family set serving one tool group. Null for an unknown group.
    /// </summary>
    public static IReadOnlyList<string>? ForGroup(string toolGroup) => toolGroup switch
    {
        "inventory" => Inventory,
        "parties" => PartiesGroup,
        "catalog" => CatalogGroup,
        "receivables" or "payables" => DocumentsGroup,
        "sales_orders" => SalesOrdersGroup,
        "procurement" => ProcurementGroup,
        _ => null,
    };

    /// <summary>
    /// ForGroup returns this static instance for "inventory", so every caller asking for the same
    /// group receives the same list object.
    /// </summary>
    public static readonly IReadOnlyList<string> Inventory =
        [StockItems, StockMovements, Lots];

    public static readonly IReadOnlyList<string> PartiesGroup =
        [Parties, PartyActivities];

    public static readonly IReadOnlyList<string> CatalogGroup =
        [ProjectionFamilies.Products, ProductPrices];

    /// <summary>
    /// Shared by the "receivables" and "payables" cases, so both groups resolve to these three
    /// families.
    /// </summary>
    public static readonly IReadOnlyList<string> DocumentsGroup =
        [ProjectionFamilies.Documents, DocumentLines, DocumentAllocations];

    public static readonly IReadOnlyList<string> SalesOrdersGroup =
        [ProjectionFamilies.SalesOrders, SalesOrderLines, SalesQuotes];

    /// <summary>
    /// Together, the six group lists cover each of the sixteen keys in All exactly once: 3 + 2 + 2
    /// + 3 + 3 + 3 = 16.
    /// </summary>
    public static readonly IReadOnlyList<string> ProcurementGroup =
        [PurchaseOrders, PurchaseOrderLines, GoodsReceipts];
}
