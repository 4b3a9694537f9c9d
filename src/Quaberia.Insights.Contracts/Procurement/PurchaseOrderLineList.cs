using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Procurement;

/// <summary>
/// List wrapper for unified procurement purchase-order line rows.
/// </summary>
public sealed record PurchaseOrderLineList(
    [property: JsonPropertyName("items")] IReadOnlyList<PurchaseOrderLine> Items,
    [property: JsonPropertyName("page")] Page Page);
