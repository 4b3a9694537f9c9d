/*
 * Describes the procurement tools as data: each entry in Definitions pairs a name from Tools with
 * the group name, an implemented status, two numeric limits, a thirty-second timeout and the
 * matching text from Descriptions. Nothing here runs a query; the constants only describe tools to
 * whatever reads Definitions. The three nested classes run in parallel, with one same-named member
 * per tool in each.
 */
namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>
/// Procurement tool definitions.
/// </summary>
public static class ProcurementToolGroup
{
    /// <summary>
    /// Every entry in Definitions carries this group string as its second argument, and each tool
    /// name in Tools begins with it.
    /// </summary>
    public const string Name = "procurement";

    /// <summary>
    /// Five of the six entries share the arguments 200 and 1,048,576; only the single-record
    /// purchase-order read uses 1 and 65,536. Adding a tool means adding a constant to Tools,
    /// Titles and Descriptions and an entry here.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> Definitions =
        [
            new(
                Tools.ListPurchaseOrders,
                Name,
                ToolStatus.Implemented,
                200,
                1_048_576,
                TimeSpan.FromSeconds(30),
                Descriptions.ListPurchaseOrders),
            new(
                Tools.GetPurchaseOrder,
                Name,
                ToolStatus.Implemented,
                1,
                65_536,
                TimeSpan.FromSeconds(30),
                Descriptions.GetPurchaseOrder),
            new(
                Tools.ListPurchaseOrderLines,
                Name,
                ToolStatus.Implemented,
                200,
                1_048_576,
                TimeSpan.FromSeconds(30),
                Descriptions.ListPurchaseOrderLines),
            new(
                Tools.ListGoodsReceipts,
                Name,
                ToolStatus.Implemented,
                200,
                1_048_576,
                TimeSpan.FromSeconds(30),
                Descriptions.ListGoodsReceipts),
            new(
                Tools.GetPurchaseCommitments,
                Name,
                ToolStatus.Implemented,
                200,
                1_048_576,
                TimeSpan.FromSeconds(30),
                Descriptions.GetPurchaseCommitments),
            new(
                Tools.GetSupplierPerformance,
                Name,
                ToolStatus.Implemented,
                200,
                1_048_576,
                TimeSpan.FromSeconds(30),
                Descriptions.GetSupplierPerformance)
        ];

    public static class Tools
    {
        /// <summary>
        /// Some of the descriptions below quote these names as literal text, so renaming one means
        /// editing that text as well.
        /// </summary>
        public const string ListPurchaseOrders = "procurement_list_purchase_orders";
        public const string GetPurchaseOrder = "procurement_get_purchase_order";
        public const string ListPurchaseOrderLines = "procurement_list_purchase_order_lines";
        public const string ListGoodsReceipts = "procurement_list_goods_receipts";
        public const string GetPurchaseCommitments = "procurement_get_purchase_commitments";
        public const string GetSupplierPerformance = "procurement_get_supplier_performance";
    }

    public static class Titles
    {
        public const string ListPurchaseOrders = "List purchase orders";
        public const string GetPurchaseOrder = "Get purchase order";
        public const string ListPurchaseOrderLines = "List purchase order lines";
        public const string ListGoodsReceipts = "List goods receipts";
        public const string GetPurchaseCommitments = "Get purchase commitments";
        public const string GetSupplierPerformance = "Get supplier performance";
    }

    public static class Descriptions
    {
        /// <summary>
        /// Names procurement_list_purchase_order_lines as a literal rather than through
        /// Tools.ListPurchaseOrderLines.
        /// </summary>
        public const string ListPurchaseOrders =
            "List purchase order headers by order date; use procurement_list_purchase_order_lines for lines. query "
            + "searches number, supplier name and id. Amounts are {account, base} pairs: account in the order "
            + "currency, base in base_currency.";

        public const string GetPurchaseOrder =
            "Read one purchase order header by id from procurement_list_purchase_orders.";

        public const string ListPurchaseOrderLines =
            "Read all lines of one purchase order through cursor pagination: ordered, received and cancelled "
            + "quantities.";

        /// <summary>
        /// Keeps receipts apart from invoices and points day-level filtering at received_date,
        /// since the UTC received_at can land on another calendar day.
        /// </summary>
        public const string ListGoodsReceipts =
            "List goods receipt headers by received date. A receipt records goods arriving; it is not a supplier "
            + "invoice. Use received_date for the calendar day; received_at is UTC and can show the previous day.";

        /// <summary>
        /// For example, a line with 10 ordered, 4 received and 1 cancelled leaves 5 units, which at
        /// a net unit price of 12.50 adds 62.50 to its supplier, unit and currency row. The open
        /// and part-received scope matches PurchaseOrderStatuses.Outstanding.
        /// </summary>
        public const string GetPurchaseCommitments =
            "Current outstanding purchase-order commitments on open and part-received orders, whatever their order "
            + "date: remaining quantity (ordered - received - cancelled) valued at the line net unit price, one "
            + "row per supplier per unit per currency plus any group_by.";

        /// <summary>
        /// Receipts without an expected date leave the on-time count and ratio but still reach
        /// meta.warnings, as SupplierPerformanceRow also states.
        /// </summary>
        public const string GetSupplierPerformance =
            "Supplier delivery performance over goods receipts in a period: receipt count, on-time count and "
            + "ratio against the expected date, and mean lead days from order to receipt. Receipts without an "
            + "expected date are excluded from the on-time figures and counted in meta.warnings.";
    }
}
