/*
 * Answers sales-order tool calls by reading projections from an ISalesOrdersProjectionReader,
 * filtering, grouping and paging them in memory, and mapping them to contract records.
 * ExecuteAsync picks a handler by tool id. The list tools filter on free text, party, status,
 * channel and date window, then go through ReferencePaging.SortAndPage. The summary and backlog
 * tools first build per-order or per-line facts, then group them into rows keyed by bucket or
 * product, the chosen dimensions and currency. They sort those rows with
 * ReferencePaging.OrderReport before paging. The only shared state is the static arrays of allowed
 * argument values.
 */
using System.Text.Json;
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Documents;
using Quaberia.Insights.Contracts.SalesOrders;
using SalesOrdersCatalog = Quaberia.Insights.Contracts.SalesOrders.SalesOrdersToolGroup.Tools;

namespace Quaberia.Insights.Connectors.Sdk.SalesOrders;

/// <summary>
/// Renders the SalesOrders read-service capability from the reading-service projection, so the
/// catalogue and the query tools work the same whoever supplies the reader: the consumer's own
/// store, the sidecar server's reading service, a built-in mapper, or a demo source. Two readers
/// never drift on what an order or a backlog figure is.
/// </summary>
public static class SalesOrdersQueryHandler
{
    public const int DefaultPageSize = 50;

    /// <summary>
    /// Allowed values for the summary's grain argument; SummaryAsync defaults to "total" when the
    /// argument is absent.
    /// </summary>
    internal static readonly string[] Grains = ["total", "day", "week", "month", "quarter", "year"];
    /// <summary>
    /// Allowed group_by values for the summary. "status" has no arm of its own in SummaryDimensions
    /// and is handled by its default case.
    /// </summary>
    internal static readonly string[] SummaryGroupBys = ["party", "product", "channel", "status"];
    /// <summary>
    /// Allowed group_by values for the backlog. "channel" is handled by the default case of
    /// BacklogDimensions.
    /// </summary>
    internal static readonly string[] BacklogGroupBys = ["party", "product", "warehouse", "channel"];
    /// <summary>
    /// Allowed summary order_by values. Any value without its own arm in SummaryAsync's switch,
    /// including "dimension_key", sorts on the composite row key.
    /// </summary>
    internal static readonly string[] SummaryOrderBys = ["dimension_key", "order_count", "net_booked", "tax_booked", "gross_booked"];
    /// <summary>
    /// Allowed backlog order_by values. "dimension_key" falls to the composite key, whose leading
    /// part is the product id.
    /// </summary>
    internal static readonly string[] BacklogOrderBys = ["dimension_key", "product", "unfulfilled_quantity", "unfulfilled_net", "overdue_quantity"];

    /// <summary>
    /// Each tool id maps to one handler, and any other id throws query_not_supported. GetOrder
    /// resolves the order through RequireOrderAsync, so an unknown order_id throws not found
    /// instead of returning null. The summary and backlog handlers take no connectionId because
    /// their rows carry no SourceRef.
    /// </summary>
    public static async Task<object> ExecuteAsync(
        string toolId, string connectionId, JsonElement args, ISalesOrdersProjectionReader reader, CancellationToken ct) =>
        toolId switch
        {
            SalesOrdersCatalog.ListOrders => await ListOrdersAsync(connectionId, args, reader, ct),
            SalesOrdersCatalog.GetOrder => ToOrder(connectionId, await RequireOrderAsync(QueryArgs.RequiredString(args, "order_id"), reader, ct)),
            SalesOrdersCatalog.ListOrderLines => await ListLinesAsync(connectionId, args, reader, ct),
            SalesOrdersCatalog.ListQuotes => await ListQuotesAsync(connectionId, args, reader, ct),
            SalesOrdersCatalog.GetOrderSummary => await SummaryAsync(args, reader, ct),
            SalesOrdersCatalog.GetBacklog => await BacklogAsync(args, reader, ct),
            _ => throw new PluginQueryException("query_not_supported", $"Query '{toolId}' is not supported by this connector.")
        };

    // --- tools ---

    private static async Task<OrderList> ListOrdersAsync(
        string connectionId, JsonElement args, ISalesOrdersProjectionReader reader, CancellationToken ct)
    {
        // Optional free-text filter, matched by ReferencePaging.Matches against id, number, party
        // id, party name and external reference.
        var query = QueryArgs.OptionalString(args, "query");
        var partyIds = QueryArgs.OptionalStringArray(args, "party_ids");
        // The third argument gives the allowed values, as with group_by below. An empty result
        // turns the status filter off.
        var statuses = QueryArgs.OptionalStringArray(args, "statuses", OrderStatuses.All);
        var channel = QueryArgs.OptionalString(args, "channel");
        // Optional date window. Each bound may be absent; SummaryAsync shows they are nullable.
        var (from, to) = ReferencePaging.Window(args);

        // Loads every order and applies each filter in memory. A filter whose argument is missing
        // or empty lets every order through.
        var matched = (await reader.GetSalesOrdersAsync(ct))
            .Where(o => ReferencePaging.Matches(query, o.Id, o.Number, o.PartyId, o.PartyName, o.ExternalOrderReference))
            .Where(o => partyIds.Count == 0 || partyIds.Contains(o.PartyId))
            .Where(o => statuses.Count == 0 || statuses.Contains(o.Status))
            .Where(o => channel is null || o.Channel == channel)
            .Where(o => ReferencePaging.InWindow(o.OrderDate, from, to))
            .ToList();

        // Sorts on id and update time, then pages. PeriodPin(args) is passed on because this
        // listing is filtered by a period.
        var (page, paging) = ReferencePaging.SortAndPage(
            args, matched, o => o.Id, o => o.UpdatedUtc, ReferencePaging.PeriodPin(args));
        return new OrderList([.. page.Select(o => ToOrder(connectionId, o))], paging);
    }

    private static async Task<OrderLineList> ListLinesAsync(
        string connectionId, JsonElement args, ISalesOrdersProjectionReader reader, CancellationToken ct)
    {
        // Resolves the order before loading any lines, so a bad order_id fails fast. The order
        // also supplies the parent reference that ToLine builds.
        var order = await RequireOrderAsync(QueryArgs.RequiredString(args, "order_id"), reader, ct);
        var query = QueryArgs.OptionalString(args, "query");

        // The reader returns lines for every order, so they are narrowed to this order's id here.
        var matched = (await reader.GetSalesOrderLinesAsync(ct))
            .Where(l => l.OrderId == order.Id)
            .Where(l => ReferencePaging.Matches(query, l.Id, l.Description, l.ProductId, l.ProductLabel, l.Sku))
            .ToList();

        // Lines take no period filter, so no pin is passed.
        var (page, paging) = ReferencePaging.SortAndPage(
            args, matched, l => l.Id, l => l.UpdatedUtc, pin: null);
        return new OrderLineList([.. page.Select(l => ToLine(connectionId, l, order))], paging);
    }

    private static async Task<QuoteList> ListQuotesAsync(
        string connectionId, JsonElement args, ISalesOrdersProjectionReader reader, CancellationToken ct)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var partyIds = QueryArgs.OptionalStringArray(args, "party_ids");
        var statuses = QueryArgs.OptionalStringArray(args, "statuses", QuoteStatuses.All);
        var (from, to) = ReferencePaging.Window(args);

        // The window goes to the reader and is also applied again by InWindow. The result is then
        // the same whether or not the reader narrows by date itself.
        var matched = (await reader.GetQuotesAsync(from, to, ct))
            .Where(q => ReferencePaging.Matches(query, q.Id, q.Number, q.PartyId, q.PartyName))
            .Where(q => partyIds.Count == 0 || partyIds.Contains(q.PartyId))
            .Where(q => statuses.Count == 0 || statuses.Contains(q.Status))
            .Where(q => ReferencePaging.InWindow(q.QuoteDate, from, to))
            .ToList();

        var (page, paging) = ReferencePaging.SortAndPage(
            args, matched, q => q.Id, q => q.UpdatedUtc, ReferencePaging.PeriodPin(args));
        return new QuoteList([.. page.Select(q => ToQuote(connectionId, q))], paging);
    }

    private static async Task<OrderSummaryList> SummaryAsync(
        JsonElement args, ISalesOrdersProjectionReader reader, CancellationToken ct)
    {
        // A summary needs both bounds. An open-ended window is rejected instead of being bucketed
        // without limits.
        var (from, to) = ReferencePaging.Window(args);
        if (from is not { } start || to is not { } end)
            throw new PluginQueryException(
                "invalid_query_arguments", "period is required for the order summary; pass a preset or start and end_exclusive.");

        var grain = QueryArgs.OptionalEnum(args, "grain", "total", Grains);
        // Distinct keeps a repeated group_by value from producing duplicate dimension columns and
        // key parts.
        var groupBy = QueryArgs.OptionalStringArray(args, "group_by", SummaryGroupBys).Distinct().ToList();
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", SummaryOrderBys);
        var sortDirection = ReferencePaging.SortDirection(args);

        // The figure the analytics service aggregates: booked orders only, bucketed by where the
        // order date falls. The sum of the buckets is the true total of the period.
        var orders = (await reader.GetSalesOrdersAsync(ct))
            .Where(o => OrderStatuses.Booked.Contains(o.Status) && o.OrderDate >= start && o.OrderDate < end)
            .ToList();

        // Lines are loaded only when grouping by product. Indexing the lookup with an order that
        // has no lines gives an empty sequence, not an error.
        var lines = groupBy.Contains(SalesOrderDimensions.Product) ? (await reader.GetSalesOrderLinesAsync(ct)).ToLookup(l => l.OrderId) : null;

        // One fact per order when product is not grouped. Otherwise there is one fact per line,
        // plus a residual fact that carries whatever the lines leave out.
        var facts = new List<(
            SalesOrderProjection Order, DateOnly Start, DateOnly End, List<DimensionValue> Dimensions, decimal Net, decimal NetBase, decimal Tax, decimal TaxBase)>();
        foreach (var o in orders)
        {
            // Maps the order date to the bucket given by the grain. Start and end are passed so
            // the bucket can respect the period bounds.
            var (bucketStart, bucketEnd) = ReferencePaging.Bucket(o.OrderDate, grain, start, end);
            var parts = lines is null ? null : lines[o.Id].ToList();
            if (parts is null)
            {
                facts.Add((o, bucketStart, bucketEnd, SummaryDimensions(groupBy, o, null, null), o.Net, o.NetBase, o.Tax, o.TaxBase));
                continue;
            }

            foreach (var l in parts)
                facts.Add((o, bucketStart, bucketEnd, SummaryDimensions(groupBy, o, l.ProductId, l.ProductLabel), l.Net, l.NetBase, l.Tax, l.TaxBase));

            // Whatever the order's lines do not account for: shipping on a line-less order, or
            // the components a partial line projection left out. Carrying the residual keeps
            // gross equal to the order, so grouping is a partition and never double-counts.
            var (rNet, rNetBase, rTax, rTaxBase) =
                (o.Net - parts.Sum(l => l.Net), o.NetBase - parts.Sum(l => l.NetBase),
                    o.Tax - parts.Sum(l => l.Tax), o.TaxBase - parts.Sum(l => l.TaxBase));
            // Example: an order with net 100 and lines of 60 and 30 adds a residual fact of net 10
            // with an empty product key. A line-less order adds one fact holding its full amounts,
            // even when every amount is zero.
            if (parts.Count == 0 || rNet != 0 || rNetBase != 0 || rTax != 0 || rTaxBase != 0)
                facts.Add((o, bucketStart, bucketEnd, SummaryDimensions(groupBy, o, null, null), rNet, rNetBase, rTax, rTaxBase));
        }

        // Currency is part of the group key, so amounts in different currencies are never added
        // together. Dimension values are joined with "|" to form a single key.
        var rows = facts
            .GroupBy(f => (f.Start,
                Key: string.Join("|", f.Dimensions.Select(v => v.Value)), Currency: f.Order.Currency))
            .Select(g =>
            {
                // The first fact supplies the bucket end, the dimension labels and the base
                // currency for the whole group.
                var first = g.First();
                var (net, netBase, tax, taxBase) =
                    (g.Sum(f => f.Net), g.Sum(f => f.NetBase), g.Sum(f => f.Tax), g.Sum(f => f.TaxBase));
                // The order count counts distinct ids because one order can add several facts to a
                // row. Example: two lines of the same product land in one row and count as one
                // order. Gross is net plus tax in both currencies.
                var row = new OrderSummaryRow(
                    ReferencePaging.Iso(first.Start), ReferencePaging.Iso(first.End),
                    [.. first.Dimensions, new DimensionValue(SalesOrderDimensions.Currency, g.Key.Currency)],
                    g.Key.Currency, first.Order.BaseCurrency, g.Select(f => f.Order.Id).Distinct().Count(),
                    DualAmount.Of(net, netBase), DualAmount.Of(tax, taxBase), DualAmount.Of(net + tax, netBase + taxBase));
                // The composite key of bucket start, dimension values and currency is the
                // dimension_key sort and the tiebreaker.
                return (key: $"{ReferencePaging.Iso(first.Start)}|{g.Key.Key}|{g.Key.Currency}", net, tax, row);
            })
            .ToList();

        // The selector returns IComparable so that decimal, int and string keys can share one
        // switch.
        var by = orderBy switch
        {
            "order_count" => (Func<(string key, decimal net, decimal tax, OrderSummaryRow row), IComparable>)(r => r.row.OrderCount),
            "net_booked" => r => r.net,
            "tax_booked" => r => r.tax,
            "gross_booked" => r => r.net + r.tax,
            _ => r => r.key
        };
        // OrderReport receives the row currency, the chosen sort key, the composite key and the
        // direction. The period pin is passed on to paging.
        var (page, paging) = ReferencePaging.Page(args, ReferencePaging.OrderReport(rows, r => r.row.Currency, by, r => r.key, sortDirection), ReferencePaging.PeriodPin(args));
        return new OrderSummaryList([.. page.Select(r => r.row)], paging);
    }

    private static async Task<BacklogList> BacklogAsync(
        JsonElement args, ISalesOrdersProjectionReader reader, CancellationToken ct)
    {
        var groupBy = QueryArgs.OptionalStringArray(args, "group_by", BacklogGroupBys).Distinct().ToList();
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", BacklogOrderBys);
        var sortDirection = ReferencePaging.SortDirection(args);
        // The company's current date, used only to flag overdue lines.
        var today = ReferencePaging.CompanyToday(args);

        // Unfulfilled quantity over the outstanding orders, valued per the analytics contract:
        // open quantity times the line's unit net, so a partially fulfilled line carries only
        // its open share of the charged value.
        var orders = (await reader.GetSalesOrdersAsync(ct))
            .Where(o => OrderStatuses.Outstanding.Contains(o.Status))
            .ToDictionary(o => o.Id);

        // One entry for each line that still has open quantity on an outstanding order.
        var open = new List<(SalesOrderLineProjection Line, SalesOrderProjection Order, decimal OpenQuantity, bool Overdue)>();
        foreach (var l in await reader.GetSalesOrderLinesAsync(ct))
        {
            // Lines whose order is not outstanding, or is not among the loaded orders at all, are
            // skipped.
            if (!orders.TryGetValue(l.OrderId, out var o)) continue;
            // Example: ordered 10, fulfilled 4, cancelled 2 gives 4 open. Over-fulfilment such as
            // ordered 10, fulfilled 12 is clamped to 0, and the line is skipped.
            var openQty = Math.Max(0, l.Ordered - l.Fulfilled - l.Cancelled);
            if (openQty == 0) continue;
            // The line's expected date wins over the order's. With neither date set, the line is
            // never overdue, and a due date of today is not yet overdue.
            open.Add((l, o, openQty, (l.ExpectedDate ?? o.ExpectedDate) is { } due && due < today));
        }

        // Product id, unit and currency are always in the key. Even with no group_by, rows split
        // per product, unit and currency, so quantities in different units are never summed.
        var buckets = open
            .GroupBy(x => (
                Key: string.Join("|", BacklogDimensions(groupBy, x.Line, x.Order).Select(v => v.Value)),
                Product: x.Line.ProductId ?? "", x.Line.Unit, x.Order.Currency))
            .Select(g =>
            {
                var first = g.First();
                var quantity = g.Sum(x => x.OpenQuantity);
                // The overdue quantity is the part of the bucket's open quantity from overdue
                // entries, so it never exceeds the total.
                var overdue = g.Where(x => x.Overdue).Sum(x => x.OpenQuantity);
                // Each line is pro-rated by its open share, and the sum is rounded once per
                // bucket. Example: line net 120, ordered 10, open 4 gives 120 / 10 * 4 = 48.
                var net = MoneyRounding.Round(g.Sum(x =>
                    Proportional(x.Line.Net, x.Line.Ordered, x.OpenQuantity)));
                var netBase = MoneyRounding.Round(g.Sum(x =>
                    Proportional(x.Line.NetBase, x.Line.Ordered, x.OpenQuantity)));
                // The product reference and label come from the first line. Lines with no product
                // produce no reference.
                var row = new BacklogRow(
                    null, null,
                    [.. BacklogDimensions(groupBy, first.Line, first.Order),
                     new DimensionValue(SalesOrderDimensions.Currency, g.Key.Currency)],
                    first.Line.ProductId is { } p ? new EntityRef(p, SalesOrderEntityTypes.Product, first.Line.ProductLabel) : null,
                    g.Key.Currency, first.Order.BaseCurrency,
                    Quantity.Of(quantity, g.Key.Unit), DualAmount.Of(net, netBase), Quantity.Of(overdue, g.Key.Unit));
                // The key begins with the product id, so the default dimension_key order groups
                // rows by product. The product sort uses the label, or the id when there is no
                // label.
                return (key: $"{g.Key.Product}|{g.Key.Key}|{g.Key.Unit}|{g.Key.Currency}",
                    product: first.Line.ProductLabel ?? g.Key.Product, quantity, net, overdue, row);
            })
            .ToList();

        // Each arm reads one field of the bucket tuple. The default arm, which covers
        // "dimension_key", uses the composite key.
        var by = orderBy switch
        {
            "product" => (Func<(string key, string product, decimal quantity, decimal net, decimal overdue, BacklogRow row), IComparable>)(r => r.product),
            "unfulfilled_quantity" => r => r.quantity,
            "unfulfilled_net" => r => r.net,
            "overdue_quantity" => r => r.overdue,
            _ => r => r.key
        };
        // Unlike the summary, no period pin is passed, since the backlog is measured as of today
        // and not over a window.
        var (page, paging) = ReferencePaging.Page(args, ReferencePaging.OrderReport(buckets, r => r.row.Currency, by, r => r.key, sortDirection));
        return new BacklogList([.. page.Select(r => r.row)], paging);
    }

    // --- helpers ---

    private static async Task<SalesOrderProjection> RequireOrderAsync(string id, ISalesOrdersProjectionReader reader, CancellationToken ct)
        => (await reader.GetSalesOrdersAsync(ct)).FirstOrDefault(o => o.Id == id)
           ?? throw ReferencePaging.NotFound("sales order", id, SalesOrdersCatalog.ListOrders);

    /// <summary>
    /// A missing product becomes "" so that residual facts group together under the order's other
    /// dimensions. Status takes the default arm.
    /// </summary>
    private static List<DimensionValue> SummaryDimensions(
        IReadOnlyList<string> groupBy, SalesOrderProjection o, string? productId, string? productLabel) =>
        [.. groupBy.Select(g => g switch
        {
            SalesOrderDimensions.Party => new DimensionValue(g, o.PartyId, o.PartyName),
            SalesOrderDimensions.Product => new DimensionValue(g, productId ?? "", productLabel),
            SalesOrderDimensions.Channel => new DimensionValue(g, o.Channel ?? ""),
            _ => new DimensionValue(g, o.Status)
        })];

    /// <summary>
    /// Party comes from the order. Product and warehouse come from the line, with "" when missing.
    /// Channel takes the default arm.
    /// </summary>
    private static List<DimensionValue> BacklogDimensions(
        IReadOnlyList<string> groupBy, SalesOrderLineProjection l, SalesOrderProjection o) =>
        [.. groupBy.Select(g => g switch
        {
            SalesOrderDimensions.Party => new DimensionValue(g, o.PartyId, o.PartyName),
            SalesOrderDimensions.Product => new DimensionValue(g, l.ProductId ?? "", l.ProductLabel),
            SalesOrderDimensions.Warehouse => new DimensionValue(g, l.WarehouseId ?? "", l.WarehouseLabel),
            _ => new DimensionValue(g, o.Channel ?? "")
        })];

    // --- mapping ---

    private static Order ToOrder(string connectionId, SalesOrderProjection o) => new(
        o.Id, new SourceRef(connectionId, o.EntityType, o.SourceId), o.UpdatedUtc, o.Number,
        new EntityRef(o.PartyId, SalesOrderEntityTypes.Party, o.PartyName),
        ReferencePaging.Iso(o.OrderDate), ReferencePaging.Iso(o.ExpectedDate),
        o.Status, o.SourceStatus, o.PaymentStatus, o.FulfilmentStatus, o.Channel,
        o.Currency, o.BaseCurrency, ReferencePaging.Rate(o.ExchangeRate),
        DualAmount.Of(o.Net, o.NetBase), DualAmount.Of(o.Tax, o.TaxBase),
        o.Shipping is { } shipping ? DualAmount.Of(shipping, o.ShippingBase ?? shipping) : null,
        DualAmount.Of(o.Net + o.Tax, o.NetBase + o.TaxBase), o.LineCount, o.ExternalOrderReference);

    /// <summary>
    /// The parent order reference uses the order's number as its label. A missing base discount
    /// falls back to the transaction discount.
    /// </summary>
    private static OrderLine ToLine(string connectionId, SalesOrderLineProjection l, SalesOrderProjection o) => new(
        l.Id, new SourceRef(connectionId, l.EntityType, l.SourceId), l.UpdatedUtc,
        new EntityRef(o.Id, SalesOrderEntityTypes.Order, o.Number), l.LineNumber,
        l.ProductId is { } p ? new EntityRef(p, SalesOrderEntityTypes.Product, l.ProductLabel) : null,
        l.Sku, l.Description, Quantity.Of(l.Ordered, l.Unit), Quantity.Of(l.Fulfilled, l.Unit), Quantity.Of(l.Cancelled, l.Unit),
        DualAmount.Of(l.UnitPrice, l.UnitPriceBase),
        l.Discount is { } d ? DualAmount.Of(d, l.DiscountBase ?? d) : null,
        DualAmount.Of(l.Net, l.NetBase), DualAmount.Of(l.Tax, l.TaxBase), ReferencePaging.Iso(l.ExpectedDate));

    /// <summary>
    /// Gross is net plus tax in both currencies. A quote gets an order reference only when it has
    /// been linked to an order.
    /// </summary>
    private static Quote ToQuote(string connectionId, QuoteProjection q) => new(
        q.Id, new SourceRef(connectionId, q.EntityType, q.SourceId), q.UpdatedUtc, q.Number,
        new EntityRef(q.PartyId, SalesOrderEntityTypes.Party, q.PartyName),
        ReferencePaging.Iso(q.QuoteDate), ReferencePaging.Iso(q.ExpiryDate),
        q.Status, q.SourceStatus, q.Currency, q.BaseCurrency, ReferencePaging.Rate(q.ExchangeRate),
        DualAmount.Of(q.Net, q.NetBase), DualAmount.Of(q.Tax, q.TaxBase),
        DualAmount.Of(q.Net + q.Tax, q.NetBase + q.TaxBase),
        q.OrderId is { } o ? new EntityRef(o, SalesOrderEntityTypes.Order, q.OrderLabel) : null);

    // The net share one part of a line contributes, mirroring the analytics proportional
    // state: the unit net pro-rated by the documented remaining share. A still-open line
    // contributes its whole net; a partly fulfilled one only its open share.
    internal static decimal Proportional(decimal net, decimal ordered, decimal remaining) =>
        ordered == 0 ? 0 : net / ordered * remaining;
}
