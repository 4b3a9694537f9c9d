namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>Selected procurement <c>EntityType</c> values.</summary>
public static class ProcurementEntityTypes
{
    public const string PurchaseOrder = "purchase_order";
    public const string PurchaseOrderLine = "purchase_order_line";
    /// <summary>A native goods obligation and its receipt event history.</summary>
    public const string GoodsReceipt = "goods_receipt";
    /// <summary>
    /// Same string as InventoryEntityTypes.Warehouse, so both groups refer to one entity type.
    /// </summary>
    public const string Warehouse = "warehouse";
}

/// <summary>Goods-receipt <c>status</c> values.</summary>
public static class GoodsReceiptStatuses
{
    public const string Pending = "pending";
    public const string Received = "received";
    /// <summary>
    /// Reversed is a separate state from Pending; goods are not counted as outstanding again after
    /// a reversal.
    /// </summary>
    public const string Reversed = "reversed";
    public const string Other = "other";
    public const string Unknown = "unknown";
}
