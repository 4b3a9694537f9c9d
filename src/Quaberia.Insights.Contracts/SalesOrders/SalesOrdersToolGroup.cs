/*
 * Names the sales_orders tool group and describes its six tools to clients: each tool has a wire
 * id, a display title and a description, held in three nested classes under matching member names.
 * Definitions then builds one entry per tool from the id, the group name and the description, with
 * its status and limits.
 */
namespace Quaberia.Insights.Contracts.SalesOrders;

/// <summary>
/// The Sales Orders tool group — order and quote headers, order lines, the
/// order-value summary and the backlog. Six reads over orders, quotes, lines
/// and bookings.
/// </summary>
public static class SalesOrdersToolGroup
{
    /// <summary>
    /// Passed as the group of every entry in Definitions; each tool id starts with this value and
    /// an underscore.
    /// </summary>
    public const string Name = "sales_orders";

    /// <summary>
    /// Wire ids of the six tools. Two descriptions quote ids by their literal strings
    /// (sales_orders_list_orders, sales_orders_list_order_lines), so renaming an id means editing
    /// that text as well.
    /// </summary>
    public static class Tools
    {
        public const string ListOrders = "sales_orders_list_orders";
        public const string GetOrder = "sales_orders_get_order";
        public const string ListOrderLines = "sales_orders_list_order_lines";
        public const string ListQuotes = "sales_orders_list_quotes";
        public const string GetOrderSummary = "sales_orders_get_order_summary";
        public const string GetBacklog = "sales_orders_get_backlog";
    }

    /// <summary>Display titles for discovery (tools/list title).</summary>
    public static class Titles
    {
        public const string ListOrders = "List sales orders";
        public const string GetOrder = "Get sales order";
        public const string ListOrderLines = "List sales order lines";
        public const string ListQuotes = "List sales quotes";
        public const string GetOrderSummary = "Get sales order summary";
        public const string GetBacklog = "Get sales order backlog";
    }

    /// <summary>
    /// Each text becomes the Description of the matching entry and states rules a caller relies on;
    /// the booked and backlog status sets named here match OrderStatuses.Booked and
    /// OrderStatuses.Outstanding.
    /// </summary>
    public static class Descriptions
    {
        public const string ListOrders =
            "List sales order headers by order date; use sales_orders_list_order_lines for lines. query searches number, customer name, id and external order reference. status, payment_status and fulfilment_status are separate. Amounts are {account, base} pairs: account in the order currency, base in base_currency.";

        public const string GetOrder =
            "Read one sales order header by id from sales_orders_list_orders, with its commercial, payment and fulfilment states.";

        public const string ListOrderLines =
            "Read all lines of one sales order through cursor pagination: ordered, fulfilled and cancelled quantities.";

        public const string ListQuotes =
            "List quotations by quote date with their draft/sent/accepted/rejected/expired state. A quote is not an order booking.";

        /// <summary>
        /// Rows are keyed per currency, so amounts in different currencies are never added
        /// together; header-only amounts such as carriage land in a row whose product is empty
        /// instead of being spread over lines.
        /// </summary>
        public const string GetOrderSummary =
            "Report accepted order bookings (orders not draft or cancelled) by order date, by time grain and optional party/product/channel/status breakdown, one row per currency. Bookings are not invoiced revenue. Product rows use line amounts; header-only amounts (carriage, header discounts) fall in the row with an empty product.";

        /// <summary>
        /// Order date does not filter the backlog, and overdue is judged against the company's
        /// current date, not the caller's.
        /// </summary>
        public const string GetBacklog =
            "Current remaining unfulfilled quantities and values on open and part-fulfilled orders, whatever their order date, one row per product per unit per currency plus any group_by. overdue_quantity is past its expected date as of company today.";
    }

    /// <summary>
    /// Entries follow the order of Tools. List and report tools allow 200 rows and 1024 * 1024 =
    /// 1,048,576 result bytes; GetOrder returns one header, so 1 row and 64 * 1024 = 65,536 bytes.
    /// Every entry has a 30-second interactive deadline and ToolStatus.Implemented.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> Definitions =
    [
        new(
            Tools.ListOrders,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1024 * 1024,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.ListOrders),
        new(
            Tools.GetOrder,
            Name,
            ToolStatus.Implemented,
            MaxRows: 1,
            MaxResultBytes: 64 * 1024,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.GetOrder),
        new(
            Tools.ListOrderLines,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1024 * 1024,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.ListOrderLines),
        new(
            Tools.ListQuotes,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1024 * 1024,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.ListQuotes),
        new(
            Tools.GetOrderSummary,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1024 * 1024,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.GetOrderSummary),
        new(
            Tools.GetBacklog,
            Name,
            ToolStatus.Implemented,
            MaxRows: 200,
            MaxResultBytes: 1024 * 1024,
            InteractiveDeadline: TimeSpan.FromSeconds(30),
            Description: Descriptions.GetBacklog),
    ];
}
