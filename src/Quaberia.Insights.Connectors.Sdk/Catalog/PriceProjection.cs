using Quaberia.Insights.Connectors.Sdk;

namespace Quaberia.Insights.Connectors.Sdk.Catalog;

/// <summary>
/// Projects a canonical PriceList containing product-specific commercial terms.
/// </summary>
public sealed record PriceProjection(
    string Id,
    string EntityType,
    string SourceId,
    string ProductId,
    string PriceListId,
    string? PriceListName,
    decimal UnitPrice,
    string? Currency,
    decimal MinimumQuantity = 1,
    string? Unit = null,
    DateOnly? ValidFrom = null,
    DateOnly? ValidToExclusive = null,
    bool? TaxInclusive = null,
    DateTime? UpdatedUtc = null) : ProjectionRecord;
