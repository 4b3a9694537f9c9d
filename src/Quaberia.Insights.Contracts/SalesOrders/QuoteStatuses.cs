/*
 * Holds the fixed string values a quote status may take, plus one list of them all; draft, other
 * and unknown are spelled as in the order vocabulary.
 */
namespace Quaberia.Insights.Contracts.SalesOrders;

/// <summary>A quote's own lifecycle vocabulary — not the order one.</summary>
public static class QuoteStatuses
{
    public const string Draft = "draft";
    public const string Sent = "sent";
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";
    public const string Expired = "expired";
    public const string Other = "other";
    public const string Unknown = "unknown";

    /// <summary>
    /// Lists all seven constants; a status added above must also be added here to be part of the
    /// set.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Draft, Sent, Accepted, Rejected, Expired, Other, Unknown];
}
