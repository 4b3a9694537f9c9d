/*
 * Defines the catalog tool group's contract: the JSON shape of a price-list page, the product
 * status values, and each tool's wire name, title, description and definition. PriceList
 * serializes its items and page under snake-case JSON names. Each entry in Definitions pairs a
 * Tools name with the group Name and the matching Descriptions text, and marks the tool
 * Implemented with a 30-second interactive deadline. The single-product read is capped at 1 row
 * and 64 KiB (65,536 bytes); the three list tools are capped at 200 rows and 1 MiB (1,048,576
 * bytes).
 */
namespace Quaberia.Insights.Contracts.Catalog;

using System.Text.Json.Serialization;

/// <summary><c>price_list</c> capability — current effective prices.</summary>
public sealed record PriceList([property: JsonPropertyName("items")] IReadOnlyList<Price> Items, [property: JsonPropertyName("page")] Page Page);

/// <summary>Selected values of the product <c>status</c> enum. For exact source text, call <c>source.get</c> for the referenced product with <c>fields=status</c>.</summary>
public static class ProductStatuses
{
    public const string Active = "active", Inactive = "inactive", Archived = "archived", Other = "other", Unknown = "unknown";
    /// <summary>
    /// All holds the five constants in declaration order, so a status added above must also be
    /// added here or All will not contain it.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Active, Inactive, Archived, Other, Unknown];
}

/// <summary>Quaberia <c>catalog</c> group: products, services and prices.</summary>
public static class CatalogToolGroup
{
    /// <summary>
    /// Every catalog ToolDefinition carries this group name; it has the same value as
    /// ToolGroups.Catalog.
    /// </summary>
    public const string Name = "catalog";

    /// <summary>
    /// Tools, Titles and Descriptions use the same member names, so one tool's name, title and
    /// description are found by matching member name across the three classes.
    /// </summary>
    public static class Tools
    {
        public const string ListProducts = "catalog_list_products";
        public const string GetProduct = "catalog_get_product";
        public const string ListVariants = "catalog_list_variants";
        public const string ListPrices = "catalog_list_prices";
    }

    public static class Titles
    {
        public const string ListProducts = "List products";
        public const string GetProduct = "Get product";
        public const string ListVariants = "List product variants";
        public const string ListPrices = "List prices";
    }

    public static class Descriptions
    {
        /// <summary>
        /// The text names catalog_get_product as a literal string, so renaming Tools.GetProduct
        /// would leave this description pointing at the old name.
        /// </summary>
        public const string ListProducts = "Find products, services, kits and variants by SKU/name/barcode. query searches id, sku, name and barcode. Use the returned id with catalog_get_product; never guess ids.";
        public const string GetProduct = "Read one product or service, including approved price/cost fields.";
        /// <summary>
        /// The literal catalog_list_products here has the same dependency on Tools.ListProducts.
        /// </summary>
        public const string ListVariants = "List the variants of one parent product (parent_product_id from catalog_list_products).";
        public const string ListPrices = "Read current effective product prices: the base price (price_list null) and any price-list or quantity-break prices. No repricing or price updates.";
    }

    /// <summary>Contract tool definitions for the catalog group.</summary>
    public static readonly IReadOnlyList<ToolDefinition> Definitions =
    [
        new(Tools.ListProducts, Name, ToolStatus.Implemented, MaxRows: 200, MaxResultBytes: 1024 * 1024, InteractiveDeadline: TimeSpan.FromSeconds(30), Description: Descriptions.ListProducts),
        new(Tools.GetProduct, Name, ToolStatus.Implemented, MaxRows: 1, MaxResultBytes: 64 * 1024, InteractiveDeadline: TimeSpan.FromSeconds(30), Description: Descriptions.GetProduct),
        new(Tools.ListVariants, Name, ToolStatus.Implemented, MaxRows: 200, MaxResultBytes: 1024 * 1024, InteractiveDeadline: TimeSpan.FromSeconds(30), Description: Descriptions.ListVariants),
        new(Tools.ListPrices, Name, ToolStatus.Implemented, MaxRows: 200, MaxResultBytes: 1024 * 1024, InteractiveDeadline: TimeSpan.FromSeconds(30), Description: Descriptions.ListPrices)
    ];
}
