using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Inventory;

/// <summary>inventory_get_stock_ageing, one page of on-hand stock by age group.</summary>
public sealed record StockAgeingList(
    [property: JsonPropertyName("rows")] IReadOnlyList<StockAgeingRow> Rows,
    [property: JsonPropertyName("page")] Page Page);
