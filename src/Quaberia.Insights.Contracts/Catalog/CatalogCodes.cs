/*
 * Holds lowercase snake-case wire values for catalog entity types and product types, kept as
 * string constants rather than enums so they can be compared directly with serialized text.
 */
namespace Quaberia.Insights.Contracts.Catalog;

/// <summary>Selected catalog <c>EntityType</c> values (source.query envelope + generic contracts).</summary>
public static class CatalogEntityTypes
{
    public const string Product = "product";
    public const string PriceList = "price_list";
    public const string Price = "price";
}

/// <summary>Selected product <c>type</c> values.</summary>
public static class ProductTypes
{
    public const string Stock = "stock";
    public const string Service = "service";
    public const string Kit = "kit";
    public const string Variant = "variant";
    public const string NonStock = "non_stock";
    public const string Other = "other";
}
