/*
 * Defines the serialized shape of purchase-commitment rows, each carrying outstanding quantity and
 * committed net amount for a supplier, currency and dimension set over a period, plus a list
 * wrapper pairing them with paging data.
 */
using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>
/// Both period bounds are plain strings, and the JSON name marks the end bound as exclusive.
/// </summary>
public sealed record PurchaseCommitmentRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions,
    [property: JsonPropertyName("supplier")] EntityRef Supplier,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("base_currency")] string BaseCurrency,
    [property: JsonPropertyName("outstanding_quantity")] Quantity OutstandingQuantity,
    [property: JsonPropertyName("committed_net")] DualAmount CommittedNet);

/// <summary>
/// Rows serialize under "rows" rather than the "items" key the other list wrappers use.
/// </summary>
public sealed record PurchaseCommitmentList(
    [property: JsonPropertyName("rows")] IReadOnlyList<PurchaseCommitmentRow> Rows,
    [property: JsonPropertyName("page")] Page Page);
