using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Catalog;

/// <summary>
/// <c>quaberia.insights.product.v1</c> — a catalog product.
/// </summary>
/// <remarks>
/// <para>
/// Monetary fields carry no tax assumption. <see cref="Money.TaxTreatment"/> is recorded but
/// <em>no amount is grossed up or netted here</em>.
/// </para>
/// <para>
/// <see cref="ParentProduct"/> is an entity-level reference — normalized from TaxMate's internal
/// <c>TaxMateProductParentId</c> in the connector.
/// </para>
/// </remarks>
/// <param name="Id"> Stable external identifier. </param>
/// <param name="Source"> Provenance of this snapshot. </param>
/// <param name="UpdatedAt"> When TaxMate last changed this row. </param>
/// <param name="Sku"> Stock keeping unit. </param>
/// <param name="Name"> Product name. </param>
/// <param name="ProductType"> Product type code, e.g. <c>S</c>, <c>I</c>, <c>D</c>. </param>
/// <param name="ParentProduct"> The parent product, or <see langword="null"/> when this is a standalone product. </param>
/// <param name="Status"> Normalized status: <c>Active</c>, <c>Inactive</c>, <c>Discontinued</c>, or <c>Other</c>. </param>
/// <param name="SourceStatus"> The raw TaxMate status value. </param>
/// <param name="Barcode"> Barcode. </param>
/// <param name="Unit"> Unit of measure, e.g. <c>pcs</c>. </param>
/// <param name="Category"> Product category. </param>
/// <param name="Brand"> Brand. </param>
/// <param name="ListPrice"> The product's list price. Not tax-normalized. </param>
/// <param name="StandardCost"> The product's standard cost. Not tax-normalized. </param>
/// <param name="TaxCode"> TaxMate tax code. </param>
public sealed record Product(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("sku")] string? Sku,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("product_type")] string? ProductType,
    [property: JsonPropertyName("parent_product")] EntityRef? ParentProduct,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("source_status")] string? SourceStatus,
    [property: JsonPropertyName("barcode")] string? Barcode,
    [property: JsonPropertyName("unit")] string? Unit,
    [property: JsonPropertyName("category")] string? Category,
    [property: JsonPropertyName("brand")] string? Brand,
    [property: JsonPropertyName("list_price")] Money? ListPrice,
    [property: JsonPropertyName("standard_cost")] Money? StandardCost,
    [property: JsonPropertyName("tax_code")] string? TaxCode);
