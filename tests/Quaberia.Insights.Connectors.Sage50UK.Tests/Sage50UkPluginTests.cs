/*
 * Runs the Sage 50 UK plugin end to end over ODBC and checks each tool's JSON result against a
 * compact expectation string. Each theory passes a tool id and JSON arguments to Check. Check
 * builds a request, runs it on the shared static Plugin, serialises the result and walks dotted
 * paths through it with Select, joining the values it reaches with commas. The Connections store
 * gives every connection id the same settings, so every tool and fetcher reads one company.
 * Refuses builds its own plugin, so it can try a store with null settings without touching the
 * shared one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Quaberia.Insights.Connectors.Sage50UK;
using Quaberia.Insights.Connectors.Sdk;

namespace Quaberia.Insights.Connectors.Sage50UK.Tests;

/// <summary>
/// The connector as the service runs it, live over ODBC against the Sage 50 stand-in
/// (stubs/sage50/setup.sh: DSN SageLine50v30, the company Hollin Tools Ltd). "Today" is pinned
/// to 2026-12-01 through company_today where a tool ages or judges overdue.
/// </summary>
public class Sage50UkPluginTests
{
    /// <summary>
    /// The settings string that Connections returns by default for any connection id. Refuses
    /// passes null in its place to reach the not-configured path.
    /// </summary>
    private const string Settings = """{"version":30,"dataPath":"/var/lib/sage50/ACCDATA","username":"manager","password":"sage50"}""";

    /// <summary>
    /// One plugin shared by every case and built on the system clock. Where ageing or overdue
    /// status matters, the arguments carry company_today rather than relying on the real date.
    /// </summary>
    private static readonly Sage50UkPlugin Plugin = new(TimeProvider.System, new Connections());

    /// <summary>
    /// An expectation is a list of checks separated by semicolons, each a path and a comma list.
    /// "items.*.id" maps over the items array, so the values must appear in the order the tool
    /// returns rows.
    /// </summary>
    [Theory]
    [InlineData("inventory_list_stock_levels", "{}", "items.*.id=HAM001,KIT001,PLK001,SAW001;items.*.available.value=26,3,65,0;items.*.on_order.value=10,0,0,30")]
    [InlineData("parties_list_parties", "{}", "items.*.id=c:ACME01,c:BRIG01,c:CELT01,s:STEEL1,s:TIMB01;items.*.status=active,other,active,active,active;items.*.currency=GBP,GBP,EUR,GBP,GBP")]
    [InlineData("catalog_list_prices", """{"product_ids":["HAM001"]}""", "items.*.price_list.id=EURO,SALES_PRICE,TRADE;items.*.unit_price.amount=14.50,12.50,11.00;items.*.unit_price.currency=EUR,GBP,GBP")]
    [InlineData("platform_get_data_health", "{}", "historical_coverage_start=2026-08-10;profile.name=Hollin Tools Ltd;profile.base_currency=GBP;profile.fiscal_year_start_month=4")]
    public Task Reads_the_company_live(string tool, string args, string expected) => Check(tool, args, expected);

    /// <summary>
    /// Outstanding amounts come in two currencies. For a GBP invoice account and base are equal.
    /// For the EUR invoice i:1004 they differ: 240.00 base times the 1.16 rate checked below gives
    /// 278.40 account.
    /// </summary>
    [Theory]
    [InlineData("receivables_list_invoices", "{}", "items.*.id=i:1001,i:1002,i:1003,i:1004,i:1005,i:1006;items.*.status=paid,part_paid,posted,posted,posted,quote;items.*.outstanding.account=0.00,700.00,300.00,278.40,60.00,108.00;items.*.outstanding.base=0.00,700.00,300.00,240.00,60.00,108.00")]
    [InlineData("payables_list_invoices", "{}", "items.*.reference=TT-C19,SS-4502,SS-4411,TT-208;items.*.document_type=credit_note,invoice,invoice,invoice;items.*.status=posted,posted,paid,part_paid;items.*.outstanding.account=120.00,180.00,0.00,460.00")]
    [InlineData("sales_orders_list_orders", "{}", "items.*.id=so:501,so:502,so:503;items.*.status=part_fulfilled,open,fulfilled;items.*.payment_status=unknown,paid,unknown;items.*.net.base=430.00,120.00,50.00")]
    [InlineData("procurement_list_purchase_orders", "{}", "items.*.id=po:1,po:2,po:3;items.*.status=part_received,received,open;items.*.line_count=2,1,1")]
    public Task Each_group_answers_live(string tool, string args, string expected) => Check(tool, args, expected);

    // The documents, orders and receipts are joined to their lines, allocations and orders.
    [Theory]
    [InlineData("receivables_list_invoice_lines", """{"invoice_id":"i:1001"}""", "items.*.line_number=1,2,3;items.*.description=Claw hammer 16oz,Panel saw 22in,Carriage;items.*.net.account=250.00,180.00,70.00")]
    [InlineData("payables_list_invoice_lines", """{"invoice_id":"p:8"}""", "items.*.description=Claw hammers,Panel saws;items.*.net.account=200.00,100.00;items.*.account.id=5000,5000")]
    [InlineData("receivables_list_allocations", "{}", "items.*.payment.id=t:6,t:7;items.*.document.id=i:1001,i:1002;items.*.amount.account=600.00,500.00")]
    [InlineData("payables_list_allocations", "{}", "items.*.payment.label=PP CHQ 301,PP CHQ 301,PP CHQ 302;items.*.document.id=p:8,p:8,p:9;items.*.amount.account=240.00,120.00,500.00")]
    [InlineData("receivables_get_invoice", """{"invoice_id":"i:1004"}""", "currency=EUR;exchange_rate=1.16;gross.account=278.40;gross.base=240.00")]
    [InlineData("sales_orders_list_order_lines", """{"order_id":"so:501"}""", "items.*.product.id=HAM001,SAW001;items.*.fulfilled.value=12,0;items.*.expected_date=2026-11-16,2026-12-05")]
    [InlineData("sales_orders_list_quotes", "{}", "items.*.id=i:1006,q:504;items.*.status=sent,sent;items.*.net.account=90.00,360.00")]
    [InlineData("procurement_list_goods_receipts", "{}", "items.*.id=gi:2:20261025,grn:1;items.*.purchase_order.id=po:2,po:1;items.*.received_date=2026-10-25,2026-11-08")]
    [InlineData("procurement_get_purchase_commitments", """{"group_by":["supplier"]}""", "rows.*.supplier.id=s:STEEL1;rows.*.outstanding_quantity.value=40;rows.*.committed_net.account=330.00")]
    public Task Joins_documents_to_their_parts(string tool, string args, string expected) => Check(tool, args, expected);

    /// <summary>
    /// Both receivables cases run on the same day. With overdue_only the list drops from four
    /// invoices to three, so i:1004 is open but not yet due on that day.
    /// </summary>
    [Theory]
    [InlineData("receivables_list_open_invoices", false, "items.*.id=i:1002,i:1003,i:1004,i:1005")]
    [InlineData("receivables_list_open_invoices", true, "items.*.id=i:1002,i:1003,i:1005")]
    [InlineData("payables_list_open_invoices", true, "items.*.id=p:10,p:9")]
    public Task Open_and_overdue(string tool, bool overdueOnly, string expected)
        => Check(tool, $$"""{"company_today":"2026-12-01","overdue_only":{{(overdueOnly ? "true" : "false")}}}""", expected);

    /// <summary>
    /// Each row is one party, and the buckets net against unallocated credit in total_outstanding.
    /// For c:ACME01, 700.00 in days 1–30 less 60.00 credit gives 640.00. For s:TIMB01, 460.00 less
    /// 120.00 gives 340.00.
    /// </summary>
    [Theory]
    [InlineData("receivables", "rows.*.party.id=c:CELT01,c:ACME01,c:BRIG01;rows.*.current.account=278.40,0.00,0.00;rows.*.days_1_30.account=0.00,700.00,0.00;rows.*.days_61_90.account=0.00,0.00,300.00;rows.*.unallocated_credit.account=0.00,60.00,0.00;rows.*.total_outstanding.account=278.40,640.00,300.00;rows.*.total_outstanding.base=240.00,640.00,300.00")]
    [InlineData("payables", "rows.*.party.id=s:STEEL1,s:TIMB01;rows.*.current.account=180.00,0.00;rows.*.days_31_60.account=0.00,460.00;rows.*.unallocated_credit.account=0.00,120.00;rows.*.total_outstanding.account=180.00,340.00")]
    public Task Aged_balances_bucket_by_days_past_due(string group, string expected)
        => Check(group + "_get_aged_balances", """{"company_today":"2026-12-01"}""", expected);

    /// <summary>
    /// Monthly receivables rows split by currency as well as month, and a month holding a credit
    /// note can be negative: -50.00 with credit_note_count 1. With quarter grain the payables
    /// buckets are one month and then two months long, so buckets are clipped at a quarter boundary
    /// inside the window.
    /// </summary>
    [Theory]
    [InlineData("receivables_get_turnover", "month", "[]", "rows.*.period_start=2026-11-01,2026-09-01,2026-10-01,2026-11-01;rows.*.currency=EUR,GBP,GBP,GBP;rows.*.net_invoiced.account=232.00,500.00,1000.00,-50.00;rows.*.credit_note_count=0,0,0,1")]
    [InlineData("payables_get_turnover", "quarter", """["party"]""", "rows.*.period_start=2026-09-01,2026-10-01,2026-10-01;rows.*.period_end_exclusive=2026-10-01,2026-12-01,2026-12-01;rows.*.dimensions.0.value=s:STEEL1,s:STEEL1,s:TIMB01;rows.*.net_invoiced.account=300.00,150.00,700.00")]
    public Task Turnover_by_period_and_grain(string tool, string grain, string groupBy, string expected)
        => Check(tool, $$"""{"period":{"start":"2026-09-01","end_exclusive":"2026-12-01"},"grain":"{{grain}}","group_by":{{groupBy}}}""", expected);

    /// <summary>
    /// The backlog is unfulfilled order quantity per product. HAM001's 8 units at 12.50 give
    /// 100.00, and SAW001's 10 units give 180.00. Only HAM001's quantity counts as overdue, because
    /// its expected date falls before company_today and SAW001's falls after it.
    /// </summary>
    [Theory]
    [InlineData("2026-12-01", "rows.*.product.id=HAM001,PLK001,SAW001;rows.*.unfulfilled_quantity.value=8,5,10;rows.*.unfulfilled_net.account=100.00,120.00,180.00;rows.*.overdue_quantity.value=8,0,0")]
    public Task Order_backlog(string today, string expected)
        => Check("sales_orders_get_backlog", $$"""{"company_today":"{{today}}"}""", expected);

    /// <summary>
    /// on_time_ratio is on-time receipts over receipt_count for each supplier, so one receipt each
    /// gives 1 and 0. Moving the period start later drops s:TIMB01 entirely, because its only
    /// receipt falls outside the shorter window.
    /// </summary>
    [Theory]
    [InlineData("2026-10-01", "rows.*.dimensions.0.value=s:STEEL1,s:TIMB01;rows.*.receipt_count=1,1;rows.*.on_time_ratio=1,0;rows.*.mean_lead_days=7,20")]
    [InlineData("2026-11-01", "rows.*.dimensions.0.value=s:STEEL1;rows.*.on_time_receipt_count=1")]
    public Task Supplier_performance_over_a_period(string start, string expected)
        => Check("procurement_get_supplier_performance", $$"""{"period":{"start":"{{start}}","end_exclusive":"2026-12-01"},"group_by":["supplier"]}""", expected);

    /// <summary>
    /// Expected row counts per projection family. A null cursor asks for every row, and a cursor
    /// asks only for rows changed since it.
    /// </summary>
    [Theory]
    [InlineData("stock_items", null, 4)]
    [InlineData("stock_movements", null, 11)]
    [InlineData("parties", null, 5)]
    [InlineData("party_activities", null, 3)]
    [InlineData("products", null, 5)]
    [InlineData("product_prices", null, 8)]
    [InlineData("documents", null, 10)]
    [InlineData("document_lines", null, 13)]
    [InlineData("document_allocations", null, 5)]
    [InlineData("sales_orders", null, 3)]
    [InlineData("sales_order_lines", null, 4)]
    [InlineData("sales_quotes", null, 2)]
    [InlineData("purchase_orders", null, 3)]
    [InlineData("purchase_order_lines", null, 4)]
    [InlineData("goods_receipts", null, 2)]
    // From a cursor: rows changed after it, less five minutes; a document line goes with its header.
    [InlineData("documents", "2026-11-15T00:00:00Z", 3)]
    [InlineData("document_lines", "2026-11-15T00:00:00Z", 3)]
    [InlineData("sales_order_lines", "2026-11-15T00:00:00Z", 3)]
    [InlineData("stock_movements", "2026-11-15T00:00:00Z", 1)]
    public async Task Fetcher_gives_a_batch_for_each_family(string family, string? cursor, int rows)
    {
        // The manifest must advertise each family the fetcher is asked for.
        Assert.Contains(family, Plugin.Manifest.ProjectionFamilies);
        // CreateFetcher returns null when the settings are missing, as Refuses asserts, hence the
        // null-forgiving operator.
        var fetcher = Plugin.CreateFetcher(Connections.Config("c1", Settings))!;
        var batches = new List<ProjectionBatch>();
        // A null cursor is passed as null! to request a full read rather than an incremental one.
        await foreach (var batch in fetcher.FetchChangesAsync(family, cursor is null ? null! : new SyncCursor(cursor), default))
            batches.Add(batch);
        // Each family must arrive as exactly one batch, tagged with the requested family name.
        Assert.Equal(family, Assert.Single(batches).Family);
        Assert.Equal(rows, batches[0].Rows.Count);
    }

    /// <summary>
    /// Each refusal has its own code. company_not_configured means there are no settings.
    /// query_not_supported is for tools the manifest leaves out. unsupported_filter is for
    /// warehouse or channel filters, and unsupported_field is for a group_by dimension the backlog
    /// cannot split on.
    /// </summary>
    [Theory]
    [InlineData(null, "inventory_list_stock_levels", "{}", "company_not_configured")]
    [InlineData(Settings, "inventory_list_lots", "{}", "query_not_supported")]
    [InlineData(Settings, "receivables_list_payments", "{}", "query_not_supported")]
    [InlineData(Settings, "inventory_list_stock_levels", """{"warehouse_ids":["MAIN"]}""", "unsupported_filter")]
    [InlineData(Settings, "procurement_list_goods_receipts", """{"warehouse_ids":["MAIN"]}""", "unsupported_filter")]
    [InlineData(Settings, "sales_orders_list_orders", """{"channel":"web"}""", "unsupported_filter")]
    [InlineData(Settings, "sales_orders_get_backlog", """{"group_by":["warehouse"]}""", "unsupported_field")]
    public async Task Refuses(string? settings, string tool, string args, string code)
    {
        // A fresh plugin per case, so a store with null settings never reaches the shared Plugin.
        var plugin = new Sage50UkPlugin(TimeProvider.System, new Connections(settings));
        var error = await Assert.ThrowsAsync<PluginQueryException>(() => plugin.ExecuteAsync(Request(tool, args), default));
        Assert.Equal(code, error.Code);
        // An unsupported tool must also be missing from the manifest, so callers can learn it is
        // absent before calling it.
        if (code == "query_not_supported")
            Assert.DoesNotContain(tool, plugin.Manifest.SupportedQueries);
        // Without settings, the plugin must also refuse to create a fetcher.
        if (settings is null)
            Assert.Null(plugin.CreateFetcher(Connections.Config("c1", null)));
    }

    /// <summary>
    /// A live request on connection c1. The last argument, 1 &lt;&lt; 20, evaluates to 1,048,576.
    /// </summary>
    private static PluginQueryRequest Request(string tool, string args)
        => new("c1", tool, JsonDocument.Parse(args).RootElement, ExecutionPlan.Live, 200, 1 << 20);

    /// <summary>Runs a tool and compares "path=v1,v2;..." where * maps over an array.</summary>
    private static async Task Check(string tool, string args, string expected)
    {
        var result = await Plugin.ExecuteAsync(Request(tool, args), default);
        Assert.Contains(tool, Plugin.Manifest.SupportedQueries);
        // Every tool in this company reports GBP as its base currency.
        Assert.Equal("GBP", result.BaseCurrency);
        // Data is serialised by its runtime type, so the properties of the concrete result type
        // are written out. It is then parsed into a node tree that Select can walk.
        var data = JsonNode.Parse(JsonSerializer.Serialize(result.Data, result.Data.GetType()))!;
        foreach (var check in expected.Split(';'))
        {
            // The check splits at the first '=' only, so a value such as a company name with
            // spaces stays whole.
            var (path, values) = (check[..check.IndexOf('=')], check[(check.IndexOf('=') + 1)..]);
            // ToString on a JSON string node gives the text without quotes, so values compare as
            // plain text. A null node becomes an empty entry in the joined list.
            Assert.Equal(values, string.Join(",", Select(data, path.Split('.')).Select(n => n?.ToString())));
        }
    }

    /// <summary>
    /// Recursive path walk. "*" fans out over each array element, a numeric step indexes an array,
    /// and any other step reads a property. A missing property yields null, which throws if a later
    /// step tries to read through it.
    /// </summary>
    private static IEnumerable<JsonNode?> Select(JsonNode? node, IEnumerable<string> path)
    {
        // An empty remaining path yields the node reached so far, even when that node is null.
        if (!path.Any()) return [node];
        var (step, rest) = (path.First(), path.Skip(1));
        // A step that parses as an integer is always treated as an array index, so
        // "dimensions.0.value" reads the first dimension.
        return step == "*" ? node!.AsArray().SelectMany(n => Select(n, rest))
            : int.TryParse(step, out var i) ? Select(node![i], rest)
            : Select(node![step], rest);
    }

    /// <summary>
    /// Gives every connection id the same config, built from one settings string. The secret and
    /// status members throw NotSupportedException, so any call to them fails the test.
    /// </summary>
    private sealed class Connections(string? settings = Settings) : IConnectionStore
    {
        /// <summary>
        /// Also used directly by the fetcher tests, so CreateFetcher sees the same config that
        /// GetAsync returns.
        /// </summary>
        public static ConnectionConfig Config(string id, string? settings) => new(id, "hollin", Sage50UkPlugin.Type, "Hollin Tools", settings);
        public Task<ConnectionConfig> GetAsync(string connectionId, CancellationToken ct) => Task.FromResult(Config(connectionId, settings));
        public Task<string> GetSecretsAsync(string connectionId, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<string>> SetSecretsAsync(string connectionId, string secrets, CancellationToken ct) => throw new NotSupportedException();
        public Task SetStatusAsync(string connectionId, string status, CancellationToken ct) => throw new NotSupportedException();
    }
}
