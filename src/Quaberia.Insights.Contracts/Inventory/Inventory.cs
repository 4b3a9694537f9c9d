using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Inventory;

/// <summary>
/// A current stock position per product and warehouse.
/// `allocated` is reserved against open sales orders;
/// `available = on_hand - allocated`. `on_order` is what's been purchased
/// but not yet received.
/// </summary>
public sealed record StockBalance(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,

    [property: JsonPropertyName("product")]      EntityRef Product,
    [property: JsonPropertyName("warehouse")]    EntityRef Warehouse,

    [property: JsonPropertyName("on_hand")]      Quantity OnHand,
    [property: JsonPropertyName("allocated")]    Quantity Allocated,
    [property: JsonPropertyName("available")]    Quantity Available,
    [property: JsonPropertyName("on_order")]     Quantity OnOrder,

    [property: JsonPropertyName("quarantined")]  Quantity Quarantined,
    [property: JsonPropertyName("reorder_point")] Quantity ReorderPoint);

/// <summary>
/// Paged wrapper for balances: items holds one page only and page carries the paging state; the
/// JSON keys are fixed by JsonPropertyName, so renaming a property leaves the wire format
/// unchanged.
/// </summary>
public sealed record StockBalanceList(
    [property: JsonPropertyName("items")] IReadOnlyList<StockBalance> Items,
    [property: JsonPropertyName("page")]  Page Page);

/// <summary>
/// An individual stock-affecting event — receipt, sale/issue, adjustment,
/// transfer.
/// </summary>
public sealed record StockMovement(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,

    [property: JsonPropertyName("product")]      EntityRef Product,
    [property: JsonPropertyName("warehouse")]    EntityRef Warehouse,
    [property: JsonPropertyName("occurred_at")]  DateTime OccurredAt,
    [property: JsonPropertyName("occurred_date")] string OccurredDate,

    /// <summary>receipt | issue | sale | return | adjustment_in | adjustment_out | transfer | production | consumption | count</summary>
    [property: JsonPropertyName("movement_type")] string MovementType,

    /// <summary>Signed quantity: positive for inflow, negative for outflow.</summary>
    [property: JsonPropertyName("quantity_change")] Quantity QuantityChange,
    [property: JsonPropertyName("unit_cost")] Money UnitCost,

    [property: JsonPropertyName("document")] EntityRef Document,
    [property: JsonPropertyName("lot")]      EntityRef Lot);

/// <summary>
/// Paged wrapper for movements, shaped like StockBalanceList: items is one page of results and page
/// carries the paging state, so a caller follows page across requests instead of assuming items
/// holds every movement.
/// </summary>
public sealed record StockMovementList(
    [property: JsonPropertyName("items")] IReadOnlyList<StockMovement> Items,
    [property: JsonPropertyName("page")]  Page Page);
