/*
 * Defines the JSON shape of a paged list of reorder candidates, where each row pairs a product and
 * warehouse with quantity figures and a preferred supplier. JsonPropertyName fixes every wire
 * name, so renaming a C# member leaves the JSON unchanged, while editing an attribute string
 * changes it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Inventory;

/// <summary>
/// The period bounds are plain strings rather than date types, so System.Text.Json passes them
/// through without parsing or checking them.
/// </summary>
public sealed record ReorderCandidateRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions,
    [property: JsonPropertyName("product")] EntityRef Product,
    [property: JsonPropertyName("warehouse")] EntityRef Warehouse,
    [property: JsonPropertyName("available")] Quantity Available,
    [property: JsonPropertyName("on_order")] Quantity OnOrder,
    [property: JsonPropertyName("projected")] Quantity Projected,
    [property: JsonPropertyName("reorder_point")] Quantity ReorderPoint,
    [property: JsonPropertyName("suggested_order_quantity")] Quantity SuggestedOrderQuantity,
    [property: JsonPropertyName("preferred_supplier")] EntityRef PreferredSupplier);

public sealed record ReorderCandidateList(
    [property: JsonPropertyName("rows")] IReadOnlyList<ReorderCandidateRow> Rows,
    [property: JsonPropertyName("page")] Page Page);
