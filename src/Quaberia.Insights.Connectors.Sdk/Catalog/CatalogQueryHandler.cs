/*
 * Dispatches one tool id to one of four handlers and returns a canonical contract DTO. Each
 * handler loads the whole product list, and for prices the whole price list too, from the reader.
 * It filters those lists in memory by the optional arguments, then sorts and pages the matches
 * through ReferencePaging.SortAndPage and maps each row on the page to a contract record. The
 * mapping helpers resolve related product names against the full, unfiltered product list rather
 * than the page. Failures are raised as exceptions: an unknown tool id is `query_not_supported`,
 * and a missing id is a ReferencePaging.NotFound error.
 */
using System.Text.Json;
using Contracts = Quaberia.Insights.Contracts;
using C = Quaberia.Insights.Contracts.Catalog;

namespace Quaberia.Insights.Connectors.Sdk.Catalog;

/// <summary>
/// Serves the Quaberia Insights `catalog_core` EXTENSION contract from the
/// connection's synchronized projection (`product_catalog.md`).
///
/// The Quaberia Data Platform host routes `execute_query` here only for
/// connections whose `host.extension_index` carries a
/// `default_query_surface_ref`; the envelope's entity and operation are
/// already validated by the host (`EXT005` on a wrong entity,
/// `QRY007` on a wrong operation), so this handler only owns the
/// per-entity lookups, the normalization into the canonical response
/// shapes, and the entity-specific parameter/result codes plugins return
/// as errors. The handler is a pure function of the projection, which
/// keeps it unit-testable without SQL, HTTP or the host.
/// </summary>
public static class CatalogQueryHandler
{
    /// <summary>Page size used when a query omits `limit`.</summary>
    public const int DefaultPageSize = 50;

    /// <summary>
    /// Executes one pushed-down query against `source` and returns the
    /// canonical result DTO. `connectionId` is the host-verified
    /// connection id the result's SourceRefs are tagged with.
    /// </summary>
    public static async Task<object> ExecuteAsync(
        string toolId,
        string connectionId,
        JsonElement args,
        ICatalogProjectionReader reader,
        CancellationToken ct)
    {
        // Each reader call sits inside its own switch arm, so an unknown tool id throws before any
        // projection is read. The prices arm awaits products first and then prices, one after the
        // other.
        return toolId switch
        {
            "catalog_list_products" => ListProducts(connectionId, args, await reader.GetProductsAsync(ct)),
            "catalog_get_product" => GetProduct(connectionId, args, await reader.GetProductsAsync(ct)),
            "catalog_list_variants" => ListVariants(connectionId, args, await reader.GetProductsAsync(ct)),
            "catalog_list_prices" => ListPrices(
                connectionId, args, await reader.GetProductsAsync(ct), await reader.GetPricesAsync(ct)),
            _ => throw new PluginQueryException(
                "query_not_supported", $"Query '{toolId}' is not supported by this connector."),
        };
    }

    // ------------------------------------------------------------------
    // Per-entity handlers
    // ------------------------------------------------------------------

    private static C.ProductList ListProducts(
        string connectionId, JsonElement args, IReadOnlyList<ProductProjection> products)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var ids = QueryArgs.OptionalStringArray(args, "product_ids");
        var statuses = QueryArgs.OptionalStringArray(args, "statuses", C.ProductStatuses.All);
        var category = QueryArgs.OptionalString(args, "category");

        // The filters combine with AND. An empty `product_ids` or `statuses` list applies no
        // filter on that field. The category check ignores case, while ids and statuses are
        // compared with Contains. Free-text matching over id, SKU, name and barcode is left to
        // ReferencePaging.Matches.
        var matches = products
            .Where(p => ReferencePaging.Matches(query, p.Id, p.Sku, p.Name, p.Barcode))
            .Where(p => ids.Count == 0 || ids.Contains(p.Id))
            .Where(p => statuses.Count == 0 || statuses.Contains(p.Status))
            .Where(p => category is null || string.Equals(p.Category, category, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The full product list is passed along with the matches so that ToProduct can still name
        // a parent that the filters removed.
        return ToList(connectionId, args, matches, products);
    }

    private static C.Product GetProduct(
        string connectionId, JsonElement args, IReadOnlyList<ProductProjection> products)
    {
        var id = QueryArgs.RequiredString(args, "product_id");
        // Ids are compared with string equality, which is ordinal. When no product matches, the
        // NotFound error names `catalog_list_products` together with the id.
        var match = products.FirstOrDefault(p => p.Id == id)
            ?? throw ReferencePaging.NotFound("product", id, "catalog_list_products");
        return ToProduct(connectionId, match, products);
    }

    private static C.ProductList ListVariants(
        string connectionId, JsonElement args, IReadOnlyList<ProductProjection> products)
    {
        var parentId = QueryArgs.RequiredString(args, "parent_product_id");
        var query = QueryArgs.OptionalString(args, "query");
        // An unknown parent is NOT_FOUND, distinct from a known parent with
        // zero variants (which succeeds with an empty page).
        if (products.All(p => p.Id != parentId))
        {
            throw ReferencePaging.NotFound("product", parentId, "catalog_list_products");
        }

        // Only direct children are returned, meaning products whose ParentProductId equals the
        // requested id. Variants of variants are not followed.
        var matches = products
            .Where(p => p.ParentProductId == parentId)
            .Where(p => ReferencePaging.Matches(query, p.Id, p.Sku, p.Name, p.Barcode))
            .ToList();
        return ToList(connectionId, args, matches, products);
    }

    private static C.PriceList ListPrices(
        string connectionId, JsonElement args,
        IReadOnlyList<ProductProjection> products, IReadOnlyList<PriceProjection> prices)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var productIds = QueryArgs.OptionalStringArray(args, "product_ids");
        var priceListIds = QueryArgs.OptionalStringArray(args, "price_list_ids");
        // ToDictionary throws if two products share an id, so this query needs unique product ids
        // in the projection. The dictionary serves both the query filter and ToPrice.
        var byId = products.ToDictionary(p => p.Id, StringComparer.Ordinal);

        // When `price_list_ids` is given, any price with a null PriceListId is excluded. The SKU
        // and name used for the query come from the product dictionary and are null when the price
        // points to a product that is absent from the projection.
        var matches = prices
            .Where(p => productIds.Count == 0 || productIds.Contains(p.ProductId))
            .Where(p => priceListIds.Count == 0
                || (p.PriceListId is not null && priceListIds.Contains(p.PriceListId)))
            .Where(p => query is null
                || ReferencePaging.Matches(
                    query, p.ProductId, p.PriceListName, byId.GetValueOrDefault(p.ProductId)?.Sku,
                    byId.GetValueOrDefault(p.ProductId)?.Name))
            .ToList();
        // Prices are paged the same way as products, with the same id and updated-time keys handed
        // to SortAndPage.
        var (page, pageInfo) = ReferencePaging.SortAndPage(
            args, matches, p => p.Id, p => p.UpdatedUtc);
        var data = new List<C.Price>();
        data.AddRange(page.Select(p => ToPrice(connectionId, p, byId)));
        return new C.PriceList(data, pageInfo);
    }

    // ------------------------------------------------------------------
    // Normalization: projection shapes -> canonical Typed JSON DTOs
    // ------------------------------------------------------------------

    private static C.ProductList ToList(
        string connectionId, JsonElement args,
        List<ProductProjection> matches, IReadOnlyList<ProductProjection> all)
    {
        var (page, pageInfo) = ReferencePaging.SortAndPage(
            args, matches, p => p.Id, p => p.UpdatedUtc);
        var data = new List<C.Product>();
        data.AddRange(page.Select(p => ToProduct(connectionId, p, all)));
        return new C.ProductList(data, pageInfo);
    }

    private static C.Product ToProduct(
        string connectionId, ProductProjection p, IReadOnlyList<ProductProjection> all)
    {
        // The parent reference always carries the parent id. Its name is null when the parent is
        // not in the full list. The lookup is a linear scan for each product on the page.
        var parent = p.ParentProductId is null
            ? null
            : new Contracts.EntityRef(
                p.ParentProductId,
                "product",
                all.FirstOrDefault(x => x.Id == p.ParentProductId)?.Name);
        // Both money fields need a currency. For example, a ListPrice of 10 with a null Currency
        // yields a null ListPrice rather than an amount without a currency.
        var listPrice = p.ListPrice is null || p.Currency is null
            ? null
            : Contracts.Money.Of(p.ListPrice.Value, p.Currency);
        var standardCost = p.StandardCost is null || p.Currency is null
            ? null
            : Contracts.Money.Of(p.StandardCost.Value, p.Currency);
        return new C.Product(
            Id: p.Id,
            Source: new Contracts.SourceRef(connectionId, p.EntityType, p.SourceId),
            UpdatedAt: p.UpdatedUtc,
            Sku: p.Sku,
            Name: p.Name,
            ProductType: p.ProductType,
            ParentProduct: parent,
            Status: p.Status,
            SourceStatus: p.SourceStatus,
            Barcode: p.Barcode,
            Unit: p.Unit,
            Category: p.Category,
            Brand: p.Brand,
            ListPrice: listPrice,
            StandardCost: standardCost,
            TaxCode: p.TaxCode);
    }

    private static C.Price ToPrice(
        string connectionId, PriceProjection p, IReadOnlyDictionary<string, ProductProjection> products)
    {
        // A product reference is built for every price even when its product is missing from the
        // dictionary. In that case only the name is null.
        var product = new Contracts.EntityRef(
            p.ProductId,
            "product",
            products.GetValueOrDefault(p.ProductId)?.Name);
        var priceList = p.PriceListId is null
            ? null
            : new Contracts.EntityRef(p.PriceListId, "price_list", p.PriceListName);
        // The validity bounds are written as invariant `yyyy-MM-dd` strings, which drops any time
        // of day. The end bound keeps its exclusive meaning. UnitPrice and MinimumQuantity are
        // always present because the price projection supplies their amount, currency and unit
        // directly.
        return new C.Price(
            Id: p.Id,
            Source: new Contracts.SourceRef(connectionId, p.EntityType, p.SourceId),
            UpdatedAt: p.UpdatedUtc,
            Product: product,
            PriceList: priceList,
            UnitPrice: Contracts.Money.Of(p.UnitPrice, p.Currency),
            MinimumQuantity: Contracts.Quantity.Of(p.MinimumQuantity, p.Unit),
            ValidFrom: p.ValidFrom?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ValidToExclusive: p.ValidToExclusive?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            TaxInclusive: p.TaxInclusive);
    }
}
