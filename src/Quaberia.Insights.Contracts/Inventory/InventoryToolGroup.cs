/*
 * Declares the inventory tool group as constants plus a published definition list. The nested
 * Tools, Titles and Descriptions classes use matching member names, so one name such as
 * GetStockCover finds a tool's identifier, title and description. Definitions builds one
 * ToolDefinition per tool from the Tools identifier, the group Name and the Descriptions text.
 * Every definition is marked Implemented and uses the same limits.
 */
namespace Quaberia.Insights.Contracts.Inventory;

/// <summary>
/// The inventory tool group: the seven read tools with their names, titles and descriptions. Delivery
/// control (rows, payload, timeout) lives on the published definitions.
/// </summary>
public static class InventoryToolGroup
{
    /// <summary>
    /// Every definition below takes this value as its second argument, so changing it moves all
    /// seven tools to a different group at once.
    /// </summary>
    public const string Name = "inventory";

    public static class Tools
    {
        /// <summary>
        /// Each identifier is the group name, an underscore and the tool name. The definitions are
        /// built from these constants, so renaming one changes the identifier that the definition
        /// carries.
        /// </summary>
        public const string ListStockLevels = "inventory_list_stock_levels";
        public const string ListStockMovements = "inventory_list_stock_movements";
        public const string ListLots = "inventory_list_lots";
        public const string GetValuation = "inventory_get_valuation";
        public const string GetReorderCandidates = "inventory_get_reorder_candidates";
        public const string GetStockCover = "inventory_get_stock_cover";
        public const string GetStockAgeing = "inventory_get_stock_ageing";
    }

    public static class Titles
    {
        public const string ListStockLevels = "List stock levels";
        public const string ListStockMovements = "List stock movements";
        public const string ListLots = "List stock lots";
        public const string GetValuation = "Get stock valuation";
        public const string GetReorderCandidates = "Get reorder candidates";
        public const string GetStockCover = "Get stock cover";
        public const string GetStockAgeing = "Get stock ageing";
    }

    public static class Descriptions
    {
        /// <summary>
        /// The argument and field names in these texts (include_zero, occurred_date, occurred_at,
        /// lookback_days, include_on_order, group_by, unaged_quantity) are plain strings with no
        /// link to any field, so they must be edited by hand to stay in step.
        /// </summary>
        public const string ListStockLevels =
            "Read current stock balances per product and location: on hand, allocated, available (on hand - allocated), on order and reorder point. product.id is the catalog product id. Zero-stock items need include_zero.";

        public const string ListStockMovements =
            "Read signed stock movements (inbound positive) by occurred date for audit and history: receipts, issues, returns, adjustments, transfers and production. Use occurred_date for the calendar day; occurred_at is UTC and can show the previous day.";

        public const string ListLots =
            "Read lot / serial traceability with expiry where the source tracks lots.";

        public const string GetValuation =
            "Current stock valuation from the source, in base currency, with its declared valuation method. One row per unit, currency and method plus any group_by.";

        /// <summary>
        /// For example, with available 40, on order 25 and reorder point 70, the projected stock is
        /// 65, which is below 70, so the product is listed. With include_on_order=false it is 40
        /// against 70.
        /// </summary>
        public const string GetReorderCandidates =
            "Products whose projected stock (available + on order) is below their configured reorder point, with the source's reorder quantity and preferred supplier. include_on_order=false compares available alone. Indicators only: no purchase order is created.";

        /// <summary>
        /// For example, 60 available with 90 units issued over lookback_days 30 gives 3 per day, so
        /// cover is 20 days.
        /// </summary>
        public const string GetStockCover =
            "Days of cover: available stock / average daily outward demand (issues and production consumption) over lookback_days complete days ending yesterday. Returns, adjustments and transfers are excluded. Not a forecast.";

        public const string GetStockAgeing =
            "On-hand stock by receipt age (0-30, 31-90, 91-180, 181+ days at company today) from the remaining inbound layers. Stock without a traceable receipt is unaged_quantity, not assumed new.";
    }

    /// <summary>
    /// Every entry has the same limits: 200 rows, 1,048,576 bytes (1024 × 1024) and a 30-second
    /// interactive deadline. The list follows the declaration order of Tools, and any new tool
    /// needs an entry here as well as its constants.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> Definitions =
    [
        new ToolDefinition(
            Tools.ListStockLevels,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1_048_576,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.ListStockLevels),

        new ToolDefinition(
            Tools.ListStockMovements,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1_048_576,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.ListStockMovements),

        new ToolDefinition(
            Tools.ListLots,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1_048_576,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.ListLots),

        new ToolDefinition(
            Tools.GetValuation,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1_048_576,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.GetValuation),

        new ToolDefinition(
            Tools.GetReorderCandidates,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1_048_576,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.GetReorderCandidates),

        new ToolDefinition(
            Tools.GetStockCover,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1_048_576,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.GetStockCover),

        new ToolDefinition(
            Tools.GetStockAgeing,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1_048_576,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.GetStockAgeing),
    ];
}
