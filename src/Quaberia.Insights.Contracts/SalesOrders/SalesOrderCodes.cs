namespace Quaberia.Insights.Contracts.SalesOrders;

/// <summary><c>EntityType</c> value for the sales-order capability (<c>source.query</c> envelope + generic contracts).</summary>
public static class SalesOrderEntityTypes
{
    /// <summary>
    /// Shares the string "order" with DocumentEntityTypes.Order.
    /// </summary>
    public const string Order = "order";
    public const string Party = "party";
    public const string Product = "product";
}

/// <summary>Selected order <c>payment_status</c> enum values. <c>other</c>: the connected system
/// exposed a value that is neither <see cref="Unpaid"/> (nothing allocated) nor <see cref="Paid"/>
/// (fully allocated) -- the connector reports a value rather than
/// the open-enum principle's absent-value <see cref="Unknown"/>.</summary>
public static class OrderPaymentStatuses
{
    /// <summary>
    /// Other is for a value the system did report but that fits no named state; Unknown is for an
    /// absent value.
    /// </summary>
    public const string Unpaid = "unpaid", PartPaid = "part_paid", Paid = "paid", Refunded = "refunded", PartRefunded = "part_refunded", Other = "other", Unknown = "unknown";
}

/// <summary>Selected order <c>fulfilment_status</c> enum values.</summary>
public static class FulfilmentStatuses
{
    /// <summary>
    /// Partial sits between Unfulfilled and Fulfilled; Returned is a separate state after
    /// fulfilment.
    /// </summary>
    public const string Unfulfilled = "unfulfilled", Partial = "partial", Fulfilled = "fulfilled", Returned = "returned", Other = "other", Unknown = "unknown";
}
