using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Receivables;

/// <summary>
/// <para>
/// One aged-balance row: for one party, as of the period end, the balance
/// due, split into credit-term bands.
/// </para>
/// <para>
/// A band names how overdue the party is by its own terms, from the due
/// date of the document.
/// </para>
/// </summary>
public sealed record AgedBalanceRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions,
    [property: JsonPropertyName("party")] EntityRef Party,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("base_currency")] string BaseCurrency,
    [property: JsonPropertyName("current")] DualAmount Current,
    [property: JsonPropertyName("days_1_30")] DualAmount Days1To30,
    [property: JsonPropertyName("days_31_60")] DualAmount Days31To60,
    [property: JsonPropertyName("days_61_90")] DualAmount Days61To90,
    [property: JsonPropertyName("days_91_plus")] DualAmount Days91Plus,
    [property: JsonPropertyName("unallocated_credit")] DualAmount UnallocatedCredit,
    [property: JsonPropertyName("total_outstanding")] DualAmount TotalOutstanding);
