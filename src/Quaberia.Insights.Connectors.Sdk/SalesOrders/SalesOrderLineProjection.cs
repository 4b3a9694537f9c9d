namespace Quaberia.Insights.Connectors.Sdk.SalesOrders;

/// <summary>
/// One projected sales-order line — an item a customer committed to at a price.
/// Every amount is carried twice: in the ORDER's currency (the standard field set — what the order states) and in
/// the tenant's base currency AS OF <c>OrderDate</c> (the <c>*Base</c> fields). <c>EntityType</c> is always
/// <see cref="SalesOrderViews.SalesOrderEntityType"/>; <c>OrderId</c> is the parent order's projection-row id — a
/// flat, tenant-scoped string, never a reference. Quantities are in the line's standard unit.
/// </summary>
public sealed record SalesOrderLineProjection(
    string Id,
    string EntityType,
    string SourceId,
    string OrderId,
    int LineNumber,
    string ProductId,
    string ProductLabel,
    string Sku,
    string? Description,
    decimal Ordered,
    decimal Fulfilled,
    decimal Cancelled,
    string Unit,
    decimal UnitPrice,
    decimal UnitPriceBase,
    decimal? Discount,
    decimal? DiscountBase,
    decimal Net,
    decimal NetBase,
    decimal Tax,
    decimal TaxBase,
    DateOnly? ExpectedDate = null,
    string? WarehouseId = null,
    string? WarehouseLabel = null,
    DateTime? UpdatedUtc = null) : ProjectionRecord;
