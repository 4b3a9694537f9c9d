using System;

namespace Quaberia.Insights.Connectors.Sdk.SalesOrders;

/// <summary>
/// A projected sales order, the target of a sales-order mapping.
/// </summary>
/// <param name="ExpectedDate">Nullable: not every connected system carries an expected fulfilment / ship date.</param>
/// <param name="ExternalOrderReference">Nullable: the connected system's own external order reference, where present.</param>
public sealed record SalesOrderProjection(
    string Id, string EntityType,
    string SourceId, string Number,
    string PartyId, string PartyName,
    DateOnly OrderDate, DateOnly? ExpectedDate,
    string Status, string SourceStatus,
    string PaymentStatus, string FulfilmentStatus,
    string Channel, string Currency, string BaseCurrency,
    decimal ExchangeRate,
    decimal Net, decimal NetBase,
    decimal Tax, decimal TaxBase,
    decimal? Shipping, decimal? ShippingBase,
    int? LineCount, string? ExternalOrderReference,
    DateTime? UpdatedUtc)
    : ProjectionRecord;
