using System.Text.Json.Serialization;

using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>One supplier-performance row: delivery performance of one supplier over goods receipts.</summary>
/// <remarks>
/// <para>
/// Three figures per supplier: how many receipts, how many were on time, and how long they took to arrive.
/// <c>on_time_ratio</c> and <c>mean_lead_days</c> are decimals carried as strings; <c>mean_lead_days</c> may be
/// <c>null</c>.
/// </para>
/// <para>
/// A receipt without an expected date is excluded from the on-time figures and counted in <c>meta.warnings</c>
/// instead.
/// </para>
/// </remarks>
public sealed record SupplierPerformanceRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions,
    [property: JsonPropertyName("receipt_count")] int ReceiptCount,
    [property: JsonPropertyName("on_time_receipt_count")] int OnTimeReceiptCount,
    [property: JsonPropertyName("on_time_ratio")] string OnTimeRatio,
    [property: JsonPropertyName("mean_lead_days")] string? MeanLeadDays);

/// <summary>One page of supplier-performance rows.</summary>
public sealed record SupplierPerformanceList(
    [property: JsonPropertyName("rows")] IReadOnlyList<SupplierPerformanceRow> Rows,
    [property: JsonPropertyName("page")] Page Page);
