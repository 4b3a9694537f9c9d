using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.SalesOrders;

/// <summary>The result of sales_orders_get_backlog.</summary>
public sealed record BacklogList(
    [property: JsonPropertyName("rows")] IReadOnlyList<BacklogRow> Rows,
    [property: JsonPropertyName("page")] Page Page);
