namespace Quaberia.Insights.Connectors.Sdk.Procurement;

/// <summary>
/// A purchase order (an order to a supplier) with its commercial
/// totals and its currency, alongside the base-currency amounts and
/// the exchange rate between them.
/// <para>
/// Status travels in two columns: <see cref="Status"/> is the
/// normalised value, <see cref="SourceStatus"/> is the source's own
/// code verbatim, kept for diagnosis.
/// </para>
/// <para>
/// <see cref="WarehouseId"/> carries the warehouse identifier and
/// <see cref="WarehouseLabel"/> its designation, kept for display.
/// <see cref="LineCount"/> is the number of lines of the order and
/// <see cref="UpdatedUtc"/> captures when the source row was last
/// edited.
/// </para>
/// </summary>
public sealed record PurchaseOrderProjection(
    string       Id,
    string       EntityType,
    string       SourceId,
    string       Number,
    string       SupplierId,
    string       SupplierName,
    DateOnly     OrderDate,
    DateOnly?    ExpectedDate,
    string?      WarehouseId,
    string?      WarehouseLabel,
    string       Status,
    string       SourceStatus,
    string       Currency,
    string       BaseCurrency,
    decimal      ExchangeRate,
    decimal      Net,
    decimal      NetBase,
    decimal      Tax,
    decimal      TaxBase,
    int?         LineCount,
    DateTime?    UpdatedUtc) : ProjectionRecord;
