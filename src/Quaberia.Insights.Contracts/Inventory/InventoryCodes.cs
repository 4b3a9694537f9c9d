namespace Quaberia.Insights.Contracts.Inventory;

/// <summary>Inventory <c>EntityType</c> values that inventory.get_inventory_records supports beyond the default per-product balance rows.</summary>
public static class InventoryEntityTypes
{
    /// <summary>
    /// Without one of these entity types, inventory records default to per-product balance rows.
    /// </summary>
    public const string Warehouse = "warehouse";
    public const string Lot = "lot";
}

/// <summary>Selected values of the inventory <c>valuation_method</c> enum. A synced balance's method is Quaberia's own explicit normalisation of the connector's issue policy; the connector's source values pass through here for the one undetermined mapping.</summary>
public static class ValuationMethods
{
    /// <summary>
    /// SourceOther passes the connector's own value through where the mapping is undetermined,
    /// instead of forcing one of the named methods.
    /// </summary>
    public const string Fifo = "fifo", Lifo = "lifo", WeightedAverage = "weighted_average", Standard = "standard", SourceOther = "source_other";
}

/// <summary>Selected lot-balance <c>status</c> enum values. A synced lot's status is Quaberia's explicit normalisation of the connector's recorded <code>expiry_status</code>; <c>unknown</c> means the source value is absent or not investigation-confirmed.</summary>
public static class LotStatuses
{
    /// <summary>
    /// Unknown is used both for an absent source value and for one not yet confirmed, so it does
    /// not mean available.
    /// </summary>
    public const string Available = "available", Quarantined = "quarantined", Expired = "expired", Consumed = "consumed", Other = "other", Unknown = "unknown";
}
