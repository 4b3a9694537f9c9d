using Quaberia.Insights.Connectors.Sdk;

namespace Quaberia.Insights.Connectors.Sdk.Catalog;

/// <summary>Projects canonical product/materialized catalog entities.</summary>
public sealed record ProductProjection(
    string Id,
    string EntityType,
    string SourceId,
    string? Sku = null,
    string? Name = null,
    string? ProductType = null,
    string? ParentProductId = null,
    string? Status = null,
    string? SourceStatus = null,
    string? Barcode = null,
    string? Unit = null,
    string? Category = null,
    string? Brand = null,
    decimal? ListPrice = null,
    decimal? StandardCost = null,
    string? Currency = null,
    string? TaxCode = null,
    DateTime? UpdatedUtc = null) : ProjectionRecord;
