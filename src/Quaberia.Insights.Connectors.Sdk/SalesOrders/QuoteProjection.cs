/*
 * Carries one quote as a positional record whose properties are set at construction, pairing each
 * amount with its base-currency counterpart.
 */
using System;

namespace Quaberia.Insights.Connectors.Sdk.SalesOrders;

/// <summary>
/// ExpiryDate and UpdatedUtc are nullable, so a quote may have no expiry or update time.
/// </summary>
public sealed record QuoteProjection(
    string Id,
    string EntityType,
    string SourceId,
    string Number,
    string PartyId,
    string PartyName,
    DateOnly QuoteDate,
    DateOnly? ExpiryDate,
    string Status,
    string SourceStatus,
    string Currency,
    string BaseCurrency,
    decimal ExchangeRate,
    decimal Net,
    decimal NetBase,
    decimal Tax,
    decimal TaxBase,
    string OrderId,
    string OrderLabel,
    DateTime? UpdatedUtc) : ProjectionRecord;
