namespace Quaberia.Insights.Connectors.Sdk.Procurement;

/// <summary>
/// Tabular shape of a purchase-order line: the PO link, the commercial values, and the
/// received / cancelled quantities, with a resolved product label.
/// </summary>
public sealed record PurchaseOrderLineProjection(
    string Id,
    string EntityType,
    string SourceId,
    string PurchaseOrderId,
    int LineNumber,
    string ProductId,
    string ProductLabel,
    string Sku,
    string Description,
    decimal Ordered,
    decimal Received,
    decimal Cancelled,
    string Unit,
    decimal UnitPrice,
    decimal UnitPriceBase,
    decimal Net,
    decimal NetBase,
    DateOnly? ExpectedDate,
    DateTime? UpdatedUtc) : ProjectionRecord;
