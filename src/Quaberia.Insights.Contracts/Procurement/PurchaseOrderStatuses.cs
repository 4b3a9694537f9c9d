namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>
/// Purchase-order lifecycle statuses.
/// </summary>
/// <remarks>
/// A purchase order represents a supplier order that might still produce goods receipts. Open and
/// part-received orders are "outstanding" for the purchase-commitments figure.
/// </remarks>
public static class PurchaseOrderStatuses
{
    /// <summary>
    /// These strings are the wire values an agent sees, so renaming one changes what every caller
    /// must send and match; All and Outstanding reuse them.
    /// </summary>
    public const string Draft = "draft";
    public const string Open = "open";
    public const string PartReceived = "part_received";
    public const string Received = "received";
    public const string Closed = "closed";
    public const string Cancelled = "cancelled";
    public const string Other = "other";
    public const string Unknown = "unknown";

    /// <summary>Every status an agent can see.</summary>
    public static readonly IReadOnlyList<string> All =
        [Draft, Open, PartReceived, Received, Closed, Cancelled, Other, Unknown];

    /// <summary>The statuses that still have commitments attached.</summary>
    public static readonly IReadOnlyList<string> Outstanding = [Open, PartReceived];
}
