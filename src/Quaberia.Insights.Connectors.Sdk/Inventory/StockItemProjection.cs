/*
 * Carries one product's stock in one warehouse, with quantities, reorder settings, supplier and
 * valuation, as a positional record.
 */
namespace Quaberia.Insights.Connectors.Sdk.Inventory;

/// <summary>
/// OnHand is the only quantity that cannot be null. Record equality compares every positional
/// value.
/// </summary>
public sealed record StockItemProjection(
    string Id,
    string EntityType,
    string SourceId,
    string ProductId,
    string ProductLabel,
    string Unit,
    string? Category,
    string WarehouseId,
    string WarehouseLabel,
    decimal OnHand,
    decimal? Allocated,
    decimal? OnOrder,
    decimal? ReorderPoint,
    decimal? ReorderQuantity,
    string? PreferredSupplierId,
    string? PreferredSupplierName,
    decimal? Value,
    string? ValuationMethod,
    string? Currency,
    DateTime? UpdatedUtc)
    : ProjectionRecord;
