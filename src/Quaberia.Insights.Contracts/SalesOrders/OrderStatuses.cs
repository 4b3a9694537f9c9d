namespace Quaberia.Insights.Contracts.SalesOrders;

/// <summary>
/// The commercial status vocabulary of an order.
/// </summary>
public static class OrderStatuses
{
    /// <summary>
    /// These strings are the wire values clients see, so renaming one breaks every client that
    /// matches on it; Other and Unknown keep the set closed when a source status has no mapping.
    /// </summary>
    public const string Draft = "draft";
    public const string Open = "open";
    public const string PartFulfilled = "part_fulfilled";
    public const string Fulfilled = "fulfilled";
    public const string Closed = "closed";
    public const string Cancelled = "cancelled";
    public const string Other = "other";
    /// <summary>
    /// Unknown is listed in All but in neither Booked nor Outstanding, so such orders never count
    /// as bookings or backlog.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>Every normalised value — the closed set for clients.</summary>
    public static readonly IReadOnlyList<string> All =
        [Draft, Open, PartFulfilled, Fulfilled, Closed, Cancelled, Other, Unknown];

    /// <summary>
    /// The accepted bookings: "open / part-fulfilled / fulfilled / closed",
    /// excluding draft and cancelled.
    /// </summary>
    public static readonly IReadOnlyList<string> Booked =
        [Open, PartFulfilled, Fulfilled, Closed];

    /// <summary>
    /// Statuses whose remaining (unfulfilled) quantity is real outstanding
    /// demand — the backlog filter. Fulfilled and closed orders are done;
    /// cancelled orders are dead; drafts are not yet commitments.
    /// </summary>
    public static readonly IReadOnlyList<string> Outstanding =
        [Open, PartFulfilled];
}
