using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Inventory;

/// <summary>
/// One group's on-hand stock by age since the remaining inbound layer was received. The four age
/// buckets plus the unaged remainder sum to the group's on-hand quantity: a layer with no traceable
/// receipt (an opening or migrated balance) is never laundered into a bucket. Age is days between the
/// layer's receipt and the company's today.
/// </summary>
public sealed record StockAgeingRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions,
    [property: JsonPropertyName("product")] EntityRef Product,
    [property: JsonPropertyName("warehouse")] EntityRef Warehouse,
    [property: JsonPropertyName("age_0_30")] Quantity Age0To30,
    [property: JsonPropertyName("age_31_90")] Quantity Age31To90,
    [property: JsonPropertyName("age_91_180")] Quantity Age91To180,
    [property: JsonPropertyName("age_181_plus")] Quantity Age181Plus,
    [property: JsonPropertyName("unaged_quantity")] Quantity UnagedQuantity);
