/*
 * Defines the JSON shape of a paged stock cover report, where each row gives a product and
 * warehouse with available quantity and average daily demand.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Inventory;

/// <summary>
/// DaysCover is the only member marked nullable, so consumers must handle a null days_cover value.
/// </summary>
public sealed record StockCoverRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions,
    [property: JsonPropertyName("product")] EntityRef Product,
    [property: JsonPropertyName("warehouse")] EntityRef Warehouse,
    [property: JsonPropertyName("available")] Quantity Available,
    [property: JsonPropertyName("average_daily_demand")] Quantity AverageDailyDemand,
    [property: JsonPropertyName("days_cover")] string? DaysCover);

public sealed record StockCoverList(
    [property: JsonPropertyName("rows")] IReadOnlyList<StockCoverRow> Rows,
    [property: JsonPropertyName("page")] Page Page);
