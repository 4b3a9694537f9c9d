namespace Quaberia.Insights.Contracts.Inventory;

using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

/// <summary>Inventory lot or serial record.</summary>
public sealed record Lot([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("source")] SourceRef Source, [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt, [property: JsonPropertyName("product")] EntityRef Product, [property: JsonPropertyName("warehouse")] EntityRef Warehouse, [property: JsonPropertyName("lot_number")] string LotNumber, [property: JsonPropertyName("serial_number")] string SerialNumber, [property: JsonPropertyName("expiry_date")] string ExpiryDate, [property: JsonPropertyName("received_date")] string ReceivedDate, [property: JsonPropertyName("quantity")] Quantity Quantity, [property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("source_status")] string SourceStatus);

/// <summary>Paginated lot list.</summary>
public sealed record LotList([property: JsonPropertyName("items")] IReadOnlyList<Lot> Items, [property: JsonPropertyName("page")] Page Page);

/// <summary>Inventory valuation row.</summary>
public sealed record ValuationRow([property: JsonPropertyName("period_start")] string PeriodStart, [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive, [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions, [property: JsonPropertyName("product")] EntityRef Product, [property: JsonPropertyName("warehouse")] EntityRef Warehouse, [property: JsonPropertyName("quantity")] Quantity Quantity, [property: JsonPropertyName("inventory_value")] Money InventoryValue, [property: JsonPropertyName("valuation_method")] string ValuationMethod);

/// <summary>Paginated valuation rows.</summary>
public sealed record ValuationList([property: JsonPropertyName("rows")] IReadOnlyList<ValuationRow> Rows, [property: JsonPropertyName("page")] Page Page);
