using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.SalesOrders;

/// <summary>
/// <para>
/// One backlog row: the current remaining unfulfilled quantity and value per
/// product. A backlog row describes <b>now</b>, from the state of every
/// order in the outstanding statuses — not a span of dates, so no time grain
/// applies (unlike the summary report). The period boundaries carry a
/// "current as of" marker instead.
/// </para>
/// <para>
/// <b>One row per product per unit per currency, plus any requested
/// group_by.</b> No currency and no unit is ever summed across.
/// </para>
/// </summary>
public sealed record BacklogRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions,
    [property: JsonPropertyName("product")] EntityRef Product,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("base_currency")] string BaseCurrency,
    [property: JsonPropertyName("unfulfilled_quantity")] Quantity UnfulfilledQuantity,
    [property: JsonPropertyName("unfulfilled_net")] DualAmount UnfulfilledNet,
    [property: JsonPropertyName("overdue_quantity")] Quantity OverdueQuantity);
