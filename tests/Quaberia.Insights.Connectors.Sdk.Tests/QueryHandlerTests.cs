/*
 * Exercises the SDK's per-group query handlers over in-memory projections and inspects their
 * serialised JSON. MemoryReader returns whole lists, and RunAsync picks a handler from the tool's
 * catalogue group. Filtering, sorting, paging and aggregation therefore all happen in handler
 * code. The cases cover one listing per group, argument validation codes, cursor paging across two
 * pages, and turnover bucketing with credit notes subtracted.
 */
using System.Text.Json;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;
using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk.Tests;

public class QueryHandlerTests
{
    /// <summary>
    /// One update time for every seeded row.
    /// </summary>
    private static readonly DateTime Updated = new(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a posted GBP document at rate 1 with a due date 30 days after issue. Each amount pair
    /// repeats net, tax or net plus tax, so account and base figures always agree.
    /// </summary>
    private static DocumentProjection Doc(string id, string direction, string party, string type, DateOnly issued, decimal net, decimal tax) =>
        new(id, "invoice", id, direction, id.ToUpperInvariant(), party, party + " Ltd", type, issued, issued.AddDays(30), issued,
            "posted", "posted", "GBP", "GBP", 1m, net, net, tax, tax, net + tax, net + tax, net + tax, net + tax, null, null, Updated);

    /// <summary>
    /// The seed has four receivables: three for c1, one of them a credit note, and one for c2,
    /// which has no party row. It also has one payable and a single row for each other populated
    /// projection.
    /// </summary>
    private static readonly MemoryReader Reader = new()
    {
        StockItems = [new("s1", "stock", "s1", "p1", "Widget", "each", null, null, null, 5m, null, null, null, null, null, null, 10m, "fifo", "GBP", Updated)],
        Parties = [new("c1", "party", "c1", "organisation", "Acme", ["customer"], "active", "A", null, null, null, "ACME", "GBP", 30, null, Updated, [])],
        Products = [new ProductProjection("p1", "product", "p1", Sku: "W-1", Name: "Widget", Status: "active", UpdatedUtc: Updated)],
        Documents =
        [
            Doc("r1", "receivable", "c1", "invoice", new(2026, 1, 15), 100m, 20m),
            Doc("r2", "receivable", "c1", "credit_note", new(2026, 1, 20), 30m, 6m),
            Doc("r3", "receivable", "c1", "invoice", new(2026, 2, 10), 50m, 10m),
            Doc("r4", "receivable", "c2", "invoice", new(2026, 1, 5), 200m, 40m),
            Doc("b1", "payable", "v1", "invoice", new(2026, 1, 5), 80m, 16m),
        ],
        SalesOrders = [new("o1", "order", "o1", "SO1", "c1", "Acme", new(2026, 1, 3), null, "open", "open", "unpaid", "unfulfilled",
            null, "GBP", "GBP", 1m, 10m, 10m, 2m, 2m, null, null, 0, null, Updated)],
        PurchaseOrders = [new("po1", "purchase_order", "po1", "PO1", "v1", "Vendor", new(2026, 1, 4), null, null, null, "open", "open",
            "GBP", "GBP", 1m, 40m, 40m, 8m, 8m, 0, Updated)],
    };

    /// <summary>Routes a tool to its group's handler over the reader, as the Sage 50 plugin does.</summary>
    private static async Task<JsonElement> RunAsync(string toolId, string arguments)
    {
        var args = JsonDocument.Parse(arguments).RootElement;
        // Find returns null for unknown or unimplemented tools. The switch then takes its default
        // arm, which throws InvalidOperationException rather than a PluginQueryException.
        var group = ToolCatalogue.Find(toolId)?.ToolGroup;
        object payload = group switch
        {
            "inventory" => (await InventoryQueryHandler.ResultAsync(toolId, "conn", args, Reader, "GBP", default)).Data,
            "parties" => await PartiesQueryHandler.ExecuteAsync(toolId, "conn", args, Reader, default),
            "catalog" => await CatalogQueryHandler.ExecuteAsync(toolId, "conn", args, Reader, default),
            "receivables" or "payables" => await DocumentsQueryHandler.ExecuteAsync(
                toolId, DocumentsQueryHandler.DirectionOf(group), "conn", args, Reader, default),
            "sales_orders" => await SalesOrdersQueryHandler.ExecuteAsync(toolId, "conn", args, Reader, default),
            "procurement" => (await ProcurementQueryHandler.ResultAsync(toolId, "conn", args, Reader, "GBP", default)).Data,
            _ => throw new InvalidOperationException($"{toolId} is not in the catalogue."),
        };
        // The payload is typed as object, so it is serialised by its runtime type to include all
        // of its properties.
        return JsonSerializer.SerializeToElement(payload, payload.GetType());
    }

    private static string[] Ids(JsonElement list) =>
        [.. list.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()!)];

    /// <summary>
    /// The receivables listing includes the credit note r2 alongside the invoices, in id order when
    /// no sort is given.
    /// </summary>
    [Theory]
    [InlineData("inventory_list_stock_levels", "s1")]
    [InlineData("parties_list_parties", "c1")]
    [InlineData("catalog_list_products", "p1")]
    [InlineData("receivables_list_invoices", "r1,r2,r3,r4")]
    [InlineData("payables_list_invoices", "b1")]
    [InlineData("sales_orders_list_orders", "o1")]
    [InlineData("procurement_list_purchase_orders", "po1")]
    public async Task Each_tool_group_lists_its_projection(string toolId, string expected)
    {
        Assert.Equal(expected.Split(','), Ids(await RunAsync(toolId, "{}")));
    }

    /// <summary>
    /// Each bad argument maps to a code. A page_size of 201 is over the limit, and "!!" is not a
    /// valid cursor. Turnover needs a period, and a period missing either end is refused. Warehouse
    /// and status are refused as group_by dimensions, and amount as order_by. not_found covers an
    /// unknown product and a receivable id asked for through the payables tool.
    /// </summary>
    [Theory]
    [InlineData("catalog_list_products", """{"page_size":201}""", "invalid_query_arguments")]
    [InlineData("receivables_list_invoices", """{"cursor":"!!"}""", "invalid_query_arguments")]
    [InlineData("parties_list_parties", """{"cursor":"LTE"}""", "invalid_query_arguments")]
    [InlineData("parties_list_parties", """{"sort_by":"name"}""", "invalid_query_arguments")]
    [InlineData("sales_orders_list_orders", """{"sort_direction":"up"}""", "invalid_query_arguments")]
    [InlineData("receivables_get_turnover", "{}", "invalid_query_arguments")]
    [InlineData("sales_orders_get_order_summary", """{"period":{"start":"2026-01-01"}}""", "invalid_query_arguments")]
    [InlineData("procurement_get_supplier_performance", """{"period":{"end_exclusive":"2026-02-01"}}""", "invalid_query_arguments")]
    [InlineData("receivables_get_turnover", """{"period":{"start":"2026-01-01","end_exclusive":"2026-02-01"},"group_by":["warehouse"]}""", "invalid_query_arguments")]
    [InlineData("sales_orders_get_backlog", """{"group_by":["status"]}""", "invalid_query_arguments")]
    [InlineData("payables_get_aged_balances", """{"order_by":"amount"}""", "invalid_query_arguments")]
    [InlineData("catalog_get_product", """{"product_id":"nope"}""", "not_found")]
    [InlineData("payables_get_invoice", """{"invoice_id":"r1"}""", "not_found")]
    public async Task Bad_arguments_are_refused_with_their_code(string toolId, string arguments, string code)
    {
        var error = await Assert.ThrowsAsync<PluginQueryException>(() => RunAsync(toolId, arguments));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task The_first_pages_cursor_reaches_the_second_page()
    {
        // Sorting descending with a page size of 3 gives r4, r3 and r2, then r1 on the next page.
        // total_count counts all four matches, not just the page.
        var first = await RunAsync("receivables_list_invoices", """{"page_size":3,"sort_direction":"desc"}""");
        var page = first.GetProperty("page");
        Assert.Equal(["r4", "r3", "r2"], Ids(first));
        Assert.True(page.GetProperty("has_more").GetBoolean());
        Assert.Equal(4, page.GetProperty("total_count").GetInt32());

        // The cursor is sent back unchanged, with the same page size and sort direction.
        var cursor = page.GetProperty("next_cursor").GetString();
        var second = await RunAsync("receivables_list_invoices", $$"""{"page_size":3,"sort_direction":"desc","cursor":"{{cursor}}"}""");
        Assert.Equal(["r1"], Ids(second));
        Assert.False(second.GetProperty("page").GetProperty("has_more").GetBoolean());
        // On the last page next_cursor is present as JSON null, not omitted.
        Assert.Equal(JsonValueKind.Null, second.GetProperty("page").GetProperty("next_cursor").ValueKind);
    }

    /// <summary>
    /// For c1 in January, r1's 100.00 less the credit note r2's 30.00 gives 70.00, with one invoice
    /// and one credit. c2 has r4's 200.00. The February bucket ends at the window's end rather than
    /// the month's end, and holds r3's 50.00. The payable b1 never appears.
    /// </summary>
    [Fact]
    public async Task Turnover_buckets_by_grain_and_groups_by_party_with_credit_notes_negative()
    {
        var result = await RunAsync("receivables_get_turnover",
            """{"period":{"start":"2026-01-01","end_exclusive":"2026-02-15"},"grain":"month","group_by":["party"]}""");

        var rows = result.GetProperty("rows").EnumerateArray().Select(r => (
            Start: r.GetProperty("period_start").GetString(),
            End: r.GetProperty("period_end_exclusive").GetString(),
            Dimensions: string.Join(",", r.GetProperty("dimensions").EnumerateArray().Select(d => d.GetProperty("code").GetString() + "=" + d.GetProperty("value").GetString())),
            Net: r.GetProperty("net_invoiced").GetProperty("account").GetString(),
            Invoices: r.GetProperty("invoice_count").GetInt32(),
            Credits: r.GetProperty("credit_note_count").GetInt32())).ToList();

        Assert.Equal(
        [
            ("2026-01-01", "2026-02-01", "party=c1,currency=GBP", "70.00", 1, 1),
            ("2026-01-01", "2026-02-01", "party=c2,currency=GBP", "200.00", 1, 0),
            ("2026-02-01", "2026-02-15", "party=c1,currency=GBP", "50.00", 1, 0),
        ], rows);
    }
}

/// <summary>The in-memory projections of one connection: every read returns its whole list, leaving the filtering to the handler.</summary>
internal sealed class MemoryReader : IProjectionReader
{
    public List<StockItemProjection> StockItems { get; init; } = [];
    public List<PartyProjection> Parties { get; init; } = [];
    public List<ProductProjection> Products { get; init; } = [];
    public List<DocumentProjection> Documents { get; init; } = [];
    public List<SalesOrderProjection> SalesOrders { get; init; } = [];
    public List<PurchaseOrderProjection> PurchaseOrders { get; init; } = [];

    /// <summary>
    /// The explicit type argument lets a [] literal target IReadOnlyList&lt;T&gt;, so every family
    /// not seeded here reads as empty.
    /// </summary>
    private static Task<IReadOnlyList<T>> All<T>(IReadOnlyList<T> rows) => Task.FromResult(rows);

    public Task<IReadOnlyList<StockItemProjection>> GetStockItemsAsync(CancellationToken ct) => All<StockItemProjection>(StockItems);
    public Task<IReadOnlyList<StockMovementProjection>> GetStockMovementsAsync(DateOnly? from, DateOnly? toExclusive, CancellationToken ct) => All<StockMovementProjection>([]);
    public Task<IReadOnlyList<LotProjection>> GetLotsAsync(CancellationToken ct) => All<LotProjection>([]);
    public Task<IReadOnlyList<PartyProjection>> GetPartiesAsync(CancellationToken ct) => All<PartyProjection>(Parties);
    public Task<IReadOnlyList<ActivityProjection>> GetActivitiesAsync(IReadOnlyList<string> partyIds, CancellationToken ct) => All<ActivityProjection>([]);
    public Task<IReadOnlyList<ProductProjection>> GetProductsAsync(CancellationToken ct) => All<ProductProjection>(Products);
    public Task<IReadOnlyList<PriceProjection>> GetPricesAsync(CancellationToken ct) => All<PriceProjection>([]);
    /// <summary>
    /// Direction and hint are ignored, so any filtering by them must happen in the handler.
    /// </summary>
    public Task<IReadOnlyList<DocumentProjection>> GetDocumentsAsync(string direction, DocumentFilterHint hint, CancellationToken ct) => All<DocumentProjection>(Documents);
    public Task<IReadOnlyList<DocumentLineProjection>> GetLinesAsync(string direction, IReadOnlyList<string> documentIds, CancellationToken ct) => All<DocumentLineProjection>([]);
    public Task<IReadOnlyList<AllocationProjection>> GetAllocationsAsync(string direction, DocumentFilterHint hint, CancellationToken ct) => All<AllocationProjection>([]);
    public Task<IReadOnlyList<SalesOrderProjection>> GetSalesOrdersAsync(CancellationToken ct) => All<SalesOrderProjection>(SalesOrders);
    public Task<IReadOnlyList<SalesOrderLineProjection>> GetSalesOrderLinesAsync(CancellationToken ct) => All<SalesOrderLineProjection>([]);
    public Task<IReadOnlyList<QuoteProjection>> GetQuotesAsync(DateOnly? from, DateOnly? toExclusive, CancellationToken ct) => All<QuoteProjection>([]);
    /// <summary>
    /// The date range is ignored as well, so purchase orders come back whole.
    /// </summary>
    public Task<IReadOnlyList<PurchaseOrderProjection>> GetPurchaseOrdersAsync(DateOnly? from, DateOnly? toExclusive, CancellationToken ct) => All<PurchaseOrderProjection>(PurchaseOrders);
    public Task<IReadOnlyList<PurchaseOrderLineProjection>> GetPurchaseOrderLinesAsync(CancellationToken ct) => All<PurchaseOrderLineProjection>([]);
    public Task<IReadOnlyList<GoodsReceiptProjection>> GetGoodsReceiptsAsync(CancellationToken ct) => All<GoodsReceiptProjection>([]);
}
