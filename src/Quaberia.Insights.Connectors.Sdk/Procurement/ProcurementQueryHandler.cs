/*
 * Answers procurement queries by tool id: each handler reads order, line or goods-receipt
 * projections from the reader, filters them in memory and pages them through ReferencePaging into
 * the contract list types. The three listings and the single-order lookup map projection rows
 * one-to-one into reference entities. The two computed reports group rows instead: outstanding
 * commitments by supplier, unit, currency and the chosen dimensions, and supplier on-time delivery
 * by period bucket and dimensions. ExecuteAsync returns a payload plus an optional note, and
 * ResultAsync wraps that pair for the query flow; the only shared state is the read-only arrays of
 * allowed argument values.
 */
using System.Globalization;
using System.Text.Json;

using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Documents;
using Quaberia.Insights.Contracts.Procurement;

namespace Quaberia.Insights.Connectors.Sdk.Procurement;

/// <summary>
/// Executes the procurement reference queries against a downloaded
/// <see cref="IProcurementProjectionReader"/> projection, returning the typed contracts
/// result envelopes.
/// </summary>
public static class ProcurementQueryHandler
{
    public const int DefaultPageSize = 50;

    /// <summary>
    /// Allowed values for the performance "grain" argument; "total" is the default that
    /// PerformanceAsync passes to OptionalEnum.
    /// </summary>
    internal static readonly string[] Grains = ["total", "day", "week", "month", "quarter", "year"];
    /// <summary>
    /// Group-by values for commitments. CommitmentDimensions treats anything other than "supplier"
    /// or "product" as warehouse, so a new entry here also needs its own arm in that switch.
    /// </summary>
    internal static readonly string[] CommitmentGroupBys = ["supplier", "product", "warehouse"];
    /// <summary>
    /// Group-by values for supplier performance. PerformanceDimensions maps anything other than
    /// "supplier" to warehouse, so any addition needs a matching switch arm.
    /// </summary>
    internal static readonly string[] PerformanceGroupBys = ["supplier", "warehouse"];
    /// <summary>
    /// Sort keys for commitments. The keyOf switch in CommitmentsAsync falls back to the composite
    /// row key for "dimension_key" and for any unmatched value.
    /// </summary>
    internal static readonly string[] CommitmentOrderBys = ["dimension_key", "supplier", "outstanding_quantity", "committed_net"];
    /// <summary>
    /// Sort keys for supplier performance, read by the keyOf switch in PerformanceAsync, which uses
    /// the composite key for "dimension_key" and for any unmatched value.
    /// </summary>
    internal static readonly string[] PerformanceOrderBys = ["dimension_key", "receipt_count", "on_time_receipt_count", "on_time_ratio", "mean_lead_days"];

    /// <summary>
    /// Runs one query against the projection. Returns the wire payload plus the optional
    /// human note for the collect package; query failures throw
    /// <see cref="PluginQueryException"/> carrying the stable wire code.
    /// </summary>
    public static async Task<(object Payload, string? QueryNote)> ExecuteAsync(
        string toolId, string connectionId, JsonElement args,
        IProcurementProjectionReader reader, CancellationToken ct)
    {
        // Dispatch on the tool id. Only the supplier-performance branch can produce a note; every
        // other branch pairs its payload with null, and an unknown id throws query_not_supported.
        switch (toolId)
        {
            case "procurement_list_purchase_orders":
                return (await ListOrdersAsync(connectionId, args, reader, ct), null);
            case "procurement_get_purchase_order":
            {
                // RequiredString demands the id, and RequireOrderAsync throws not-found when no
                // order has it, so a successful return always carries an existing order.
                var o = await RequireOrderAsync(QueryArgs.RequiredString(args, "purchase_order_id"), reader, ct);
                return (ToOrder(connectionId, o), null);
            }
            case "procurement_list_purchase_order_lines":
                return (await ListLinesAsync(connectionId, args, reader, ct), null);
            case "procurement_list_goods_receipts":
                return (await ListReceiptsAsync(connectionId, args, reader, ct), null);
            case "procurement_get_purchase_commitments":
                return (await CommitmentsAsync(args, reader, ct), null);
            case "procurement_get_supplier_performance":
                // PerformanceAsync already returns the (payload, note) pair, so it is passed
                // through as is.
                return await PerformanceAsync(args, reader, ct);
            default:
                throw new PluginQueryException(
                    "query_not_supported", $"Query '{toolId}' is not supported by this connector.");
        }
    }

    /// <summary>Query-flow wrapper: payload plus the optional human note, wrapped for the query flow.</summary>
    public static async Task<PluginQueryResult> ResultAsync(
        string toolId, string connectionId, JsonElement args,
        IProcurementProjectionReader reader, string? baseCurrency, CancellationToken ct)
    {
        // A null note becomes an empty list and a present note a one-item list; baseCurrency is
        // passed through unchanged.
        var (payload, note) = await ExecuteAsync(toolId, connectionId, args, reader, ct);
        return new PluginQueryResult(
            payload, baseCurrency, note is null ? [] : [note], null, null);
    }

    // ------------------------------------------------------------------
    //  Store-only listings
    // ------------------------------------------------------------------

    private static async Task<PurchaseOrderList> ListOrdersAsync(
        string connectionId, JsonElement args, IProcurementProjectionReader reader, CancellationToken ct)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var supplierIds = QueryArgs.OptionalStringArray(args, "supplier_ids");
        var statuses = QueryArgs.OptionalStringArray(args, "statuses", PurchaseOrderStatuses.All);
        var warehouseIds = QueryArgs.OptionalStringArray(args, "warehouse_ids");
        // Window yields nullable bounds. Either end may be missing here, whereas PerformanceAsync
        // rejects a missing end.
        var (from, to) = ReferencePaging.Window(args);

        // An empty filter list means no restriction on that field. When warehouse_ids is given,
        // orders with no WarehouseId are excluded rather than matched.
        var rows = (await reader.GetPurchaseOrdersAsync(from, to, ct))
            .Where(o => ReferencePaging.Matches(query, o.Id, o.Number, o.SupplierId, o.SupplierName))
            .Where(o => supplierIds.Count == 0 || supplierIds.Contains(o.SupplierId))
            .Where(o => statuses.Count == 0 || statuses.Contains(o.Status))
            .Where(o => warehouseIds.Count == 0 || (o.WarehouseId is not null && warehouseIds.Contains(o.WarehouseId)))
            .Where(o => ReferencePaging.InWindow(o.OrderDate, from, to)) // defensive against an unfiltered reader
            .ToList();

        // Sorting and paging use the order Id and UpdatedUtc, and the period pin from the
        // arguments is passed through for the page metadata.
        var (page, meta) = ReferencePaging.SortAndPage(
            args, rows, o => o.Id, o => o.UpdatedUtc, ReferencePaging.PeriodPin(args));
        var items = new List<PurchaseOrder>();
        items.AddRange(page.Select(o => ToOrder(connectionId, o)));
        return new PurchaseOrderList(items, meta);
    }

    private static async Task<PurchaseOrderLineList> ListLinesAsync(
        string connectionId, JsonElement args, IProcurementProjectionReader reader, CancellationToken ct)
    {
        // The parent order is resolved first, so an unknown purchase_order_id fails with not-found
        // before any lines are read. The same order supplies the PurchaseOrder reference on each
        // mapped line.
        var order = await RequireOrderAsync(QueryArgs.RequiredString(args, "purchase_order_id"), reader, ct);
        var query = QueryArgs.OptionalString(args, "query");
        // The line reader takes no filter, so every line is loaded and then narrowed to this
        // order's Id in memory.
        var rows = (await reader.GetPurchaseOrderLinesAsync(ct))
            .Where(l => l.PurchaseOrderId == order.Id)
            .Where(l => ReferencePaging.Matches(query, l.Id, l.Description, l.ProductId, l.ProductLabel, l.Sku))
            .ToList();

        var (page, meta) = ReferencePaging.SortAndPage(args, rows, l => l.Id, l => l.UpdatedUtc);
        var items = new List<PurchaseOrderLine>();
        items.AddRange(page.Select(l => ToLine(connectionId, l, order)));
        return new PurchaseOrderLineList(items, meta);
    }

    private static async Task<GoodsReceiptList> ListReceiptsAsync(
        string connectionId, JsonElement args, IProcurementProjectionReader reader, CancellationToken ct)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var orderIds = QueryArgs.OptionalStringArray(args, "purchase_order_ids");
        var supplierIds = QueryArgs.OptionalStringArray(args, "supplier_ids");
        var warehouseIds = QueryArgs.OptionalStringArray(args, "warehouse_ids");
        var (from, to) = ReferencePaging.Window(args);
        // The receipt reader takes no window, so the period filter is applied only in memory
        // below. Each id filter excludes receipts whose corresponding field is null once that
        // filter is non-empty.
        var rows = (await reader.GetGoodsReceiptsAsync(ct))
            .Where(r => ReferencePaging.Matches(query, r.Id, r.Number, r.PurchaseOrderLabel, r.SupplierId, r.SupplierName))
            .Where(r => orderIds.Count == 0 || (r.PurchaseOrderId is not null && orderIds.Contains(r.PurchaseOrderId)))
            .Where(r => supplierIds.Count == 0 || (r.SupplierId is not null && supplierIds.Contains(r.SupplierId)))
            .Where(r => warehouseIds.Count == 0 || (r.WarehouseId is not null && warehouseIds.Contains(r.WarehouseId)))
            .Where(r => ReferencePaging.InWindow(r.ReceivedDate, from, to))
            .ToList();

        var (page, meta) = ReferencePaging.SortAndPage(
            args, rows, r => r.Id, r => r.UpdatedUtc, ReferencePaging.PeriodPin(args));
        var items = new List<GoodsReceipt>();
        items.AddRange(page.Select(r => ToReceipt(connectionId, r)));
        return new GoodsReceiptList(items, meta);
    }

    // ------------------------------------------------------------------
    //  Computed: outstanding commitments
    // ------------------------------------------------------------------

    private static async Task<PurchaseCommitmentList> CommitmentsAsync(
        JsonElement args, IProcurementProjectionReader reader, CancellationToken ct)
    {
        // Distinct stops a repeated group_by value from adding the same dimension twice to both
        // the grouping key and the row dimensions.
        var groupBy = QueryArgs.OptionalStringArray(args, "group_by", CommitmentGroupBys)
            .Distinct().ToList();
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", CommitmentOrderBys);
        var direction = ReferencePaging.SortDirection(args);

        // Outstanding: remaining > 0 on an order in an outstanding status.
        var orders = (await reader.GetPurchaseOrdersAsync(null, null, ct))
            .Where(o => PurchaseOrderStatuses.Outstanding.Contains(o.Status))
            .ToDictionary(o => o.Id);
        // Collects each line that still has quantity outstanding, together with its order and that
        // remaining quantity.
        var open = new List<(PurchaseOrderLineProjection Line, PurchaseOrderProjection Order, decimal Remaining)>();
        foreach (var line in await reader.GetPurchaseOrderLinesAsync(ct))
        {
            // Lines whose order is absent from the outstanding-status dictionary are skipped,
            // which covers closed orders and orphan lines alike.
            if (!orders.TryGetValue(line.PurchaseOrderId, out var order))
                continue;
            // Remaining is clamped at zero and only positive values are kept. Example: ordered 10,
            // received 4, cancelled 1 gives 5, which is kept; ordered 10, received 7, cancelled 5
            // gives -2, clamped to 0 and skipped.
            var remaining = Math.Max(0m, line.Ordered - line.Received - line.Cancelled);
            if (remaining > 0) open.Add((line, order, remaining));
        }

        // The grouping key always includes supplier, unit and currency alongside the joined
        // dimension values. So even with no group_by, rows are split per supplier, unit and
        // currency, and quantities in different units or amounts in different currencies are never
        // summed together.
        var rows = open
            .GroupBy(x => (Dims: string.Join("|", CommitmentDimensions(groupBy, x.Line, x.Order).Select(d => d.Value)),
                           x.Order.SupplierId, Unit: x.Line.Unit, Currency: x.Order.Currency))
            .Select(g => {
                // Supplier name and the dimension labels come from the group's first member, so
                // all members are assumed to share them.
                var first = g.First();
                var outstanding = g.Sum(x => x.Remaining);
                // net was a line's total for the FULL ordered quantity, so scale it to the remaining part
                var committedNet = MoneyRounding.Round(g.Sum(x => RemainingShare(x.Line.Net, x.Line.Ordered, x.Remaining)));
                // Base-currency net is scaled the same way as the transaction amount. Rounding
                // happens once on each group sum, not per line. Example: net 200 on 8 ordered with
                // 3 remaining gives 200 / 8 * 3 = 75.
                var committedNetBase = MoneyRounding.Round(g.Sum(x => RemainingShare(x.Line.NetBase, x.Line.Ordered, x.Remaining)));
                // Dimensions are rebuilt from the first member and a "currency" dimension is
                // appended, so every row reports its currency as a dimension.
                var dims = CommitmentDimensions(groupBy, first.Line, first.Order)
                    .Concat([new DimensionValue("currency", g.Key.Currency, null)]).ToList();
                // The composite key follows the format supplier|dims|unit|currency. It serves as
                // the "dimension_key" sort value and is also the secondary selector passed to
                // OrderReport.
                return (Key: $"{g.Key.SupplierId}|{g.Key.Dims}|{g.Key.Unit}|{g.Key.Currency}",
                        Supplier: first.Order.SupplierName ?? g.Key.SupplierId,
                        Outstanding: outstanding,
                        Committed: committedNet,
                        Row: new PurchaseCommitmentRow(
                            PeriodStart: null, PeriodEndExclusive: null, Dimensions: dims,
                            Supplier: new EntityRef(g.Key.SupplierId, "party", first.Order.SupplierName),
                            Currency: g.Key.Currency, BaseCurrency: first.Order.BaseCurrency,
                            OutstandingQuantity: Quantity.Of(outstanding, g.Key.Unit),
                            CommittedNet: DualAmount.Of(committedNet, committedNetBase)));
            })
            .ToList();

        // The returned IComparable is a string for "supplier" and the key, and a decimal for the
        // quantity and amount sorts.
        IComparable keyOf((string Key, string Supplier, decimal Outstanding, decimal Committed, PurchaseCommitmentRow Row) r) =>
            orderBy switch
            {
                "supplier" => r.Supplier,
                "outstanding_quantity" => r.Outstanding,
                "committed_net" => r.Committed,
                _ => r.Key,
            };
        // OrderReport receives the row currency as its first selector, then the chosen key, the
        // composite key and the direction. Commitments are not windowed, so no period pin is
        // passed.
        var (page, meta) = ReferencePaging.Page(
            args, ReferencePaging.OrderReport(rows, r => r.Row.Currency, keyOf, r => r.Key, direction));
        var items = new List<PurchaseCommitmentRow>();
        items.AddRange(page.Select(r => r.Row));
        return new PurchaseCommitmentList(items, meta);
    }

    /// <summary>
    /// A missing product or warehouse id becomes "", so all lines lacking one fall into a single
    /// group for that dimension.
    /// </summary>
    private static List<DimensionValue> CommitmentDimensions(
        IReadOnlyList<string> groupBy, PurchaseOrderLineProjection l, PurchaseOrderProjection o) =>
        groupBy.Select(g => g switch
        {
            "supplier" => new DimensionValue(g, o.SupplierId, o.SupplierName),
            "product" => new DimensionValue(g, l.ProductId ?? "", l.ProductLabel),
            _ => new DimensionValue(g, o.WarehouseId ?? "", o.WarehouseLabel), // "warehouse"
        }).ToList();

    // ------------------------------------------------------------------
    //  Computed: supplier on-time delivery
    // ------------------------------------------------------------------

    /// <summary>
    /// Receipts over a period, on-time decided by comparing the receipt date to the expected
    /// date — the earliest expected date among the receipt's lines (each line falling back to
    /// the order's), else the order's own when the receipt has no lines; ratio = null when no
    /// receipt has an expected date.
    /// </summary>
    private static async Task<(object Payload, string? QueryNote)> PerformanceAsync(
        JsonElement args, IProcurementProjectionReader reader, CancellationToken ct)
    {
        // Both ends of the window are required here, because bucketing needs concrete from and to
        // dates.
        var (start, end) = ReferencePaging.Window(args);
        if (start is not DateOnly from || end is not DateOnly to)
            throw new PluginQueryException("invalid_query_arguments",
                "period is required for supplier performance; pass a preset or start and end_exclusive.");
        var grain = QueryArgs.OptionalEnum(args, "grain", "total", Grains);
        var groupBy = QueryArgs.OptionalStringArray(args, "group_by", PerformanceGroupBys)
            .Distinct().ToList();
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", PerformanceOrderBys);
        var direction = ReferencePaging.SortDirection(args);

        // Orders are loaded without a window, because a receipt inside the period may belong to an
        // older order. ToDictionary throws on duplicate Ids in either lookup.
        var orders = (await reader.GetPurchaseOrdersAsync(null, null, ct)).ToDictionary(o => o.Id);
        var lines = (await reader.GetPurchaseOrderLinesAsync(ct)).ToDictionary(l => l.Id);

        // (receipt, order, expectedDate) rows in the window
        var rows = new List<(GoodsReceiptProjection Receipt, PurchaseOrderProjection Order, DateOnly? Expected)>();
        // Each receipt inside the period that is linked to a known order becomes one row carrying
        // its resolved expected date.
        foreach (var r in await reader.GetGoodsReceiptsAsync(ct))
        {
            // The window is half-open, from inclusive and to exclusive. Receipts with no order
            // link, or linked to an order not in the lookup, are dropped entirely, so they appear
            // neither in the counts nor in the note.
            if (r.ReceivedDate < from || r.ReceivedDate >= to || r.PurchaseOrderId is not { } poId
                || !orders.TryGetValue(poId, out var o)) continue;
            // Example: line A resolves its own expected day 10, line B has no dated order line and
            // takes the order's day 14, and the minimum, day 10, becomes the expected date.
            var lineDates = r.Lines
                .Select(l => (l.PurchaseOrderLineId is { } plid && lines.TryGetValue(plid, out var pl) ? pl.ExpectedDate : null) ?? o.ExpectedDate)
                .Where(d => d is not null).ToList();
            // Expected date is the earliest across the receipt's lines, where each line uses its
            // own date or falls back to the order's. A receipt with no lines uses the order's
            // date. If the receipt has lines but none resolves to a date, the result is null, and
            // that receipt counts toward the total but not toward the on-time figures.
            rows.Add((r, o, lineDates.Count > 0 ? lineDates.Min() : (r.Lines.Count == 0 ? o.ExpectedDate : null)));
        }

        // Rows are grouped by the grain bucket containing the receipt date (computed from the
        // window) and by the joined dimension values.
        var grouped = rows
            .GroupBy(x => (Bucket: ReferencePaging.Bucket(x.Receipt.ReceivedDate, grain, from, to),
                           Dims: string.Join("|", PerformanceDimensions(groupBy, x.Receipt, x.Order).Select(d => d.Value))))
            .Select(g => {
                // The first row supplies the dimension labels reported for the whole group.
                var pick = g.First();
                var count = g.Count();
                // Only receipts with an expected date are measured. A receipt counts as on time
                // when it arrives on or before that date, so arriving on the expected day counts.
                var measured = g.Count(x => x.Expected is not null);
                var onTime = g.Count(x => x.Expected is not null && x.Receipt.ReceivedDate <= x.Expected);
                // The ratio is rounded to 4 places with midpoints away from zero. Example: 2 of 3
                // measured on time gives 0.6667; a group with no measured receipts gets null.
                decimal? ratio = measured == 0 ? null : Math.Round((decimal)onTime / measured, 4, MidpointRounding.AwayFromZero);
                // Mean lead covers every receipt in the group, measured or not, as days from order
                // date to receipt date, rounded to 2 places. Example: leads of 3, 4 and 6 days
                // give 4.33.
                var meanLead = Math.Round((decimal)g.Average(x => x.Receipt.ReceivedDate.DayNumber - x.Order.OrderDate.DayNumber), 2, MidpointRounding.AwayFromZero);
                // A null ratio becomes -1m for sorting, placing unmeasured groups below every real
                // ratio in ascending order. The "0.####" format trims trailing zeros, so 0.7500 is
                // written as "0.75".
                return (Key: $"{ReferencePaging.Iso(g.Key.Bucket.Start)}|{g.Key.Dims}",
                        Count: count, OnTime: onTime, Ratio: ratio ?? -1m, Lead: meanLead,
                        Row: new SupplierPerformanceRow(
                            ReferencePaging.Iso(g.Key.Bucket.Start), ReferencePaging.Iso(g.Key.Bucket.End),
                            PerformanceDimensions(groupBy, pick.Receipt, pick.Order), count, onTime,
                            ratio?.ToString("0.####", CultureInfo.InvariantCulture),
                            meanLead.ToString("0.##", CultureInfo.InvariantCulture)));
            })
            .ToList();

        // The returned IComparable is an int for the counts, a decimal for ratio and lead, and the
        // bucket|dims string otherwise.
        IComparable keyOf((string Key, int Count, int OnTime, decimal Ratio, decimal Lead, SupplierPerformanceRow Row) r) =>
            orderBy switch
            {
                "receipt_count" => r.Count,
                "on_time_receipt_count" => r.OnTime,
                "on_time_ratio" => r.Ratio,
                "mean_lead_days" => r.Lead,
                _ => r.Key,
            };
        // A constant "" as the first OrderReport selector puts every row in one partition. Unlike
        // commitments, the period pin is passed so the page metadata reflects the window.
        var (page, meta) = ReferencePaging.Page(args, ReferencePaging.OrderReport(grouped, r => "", keyOf, r => r.Key, direction), ReferencePaging.PeriodPin(args));
        var items = new List<SupplierPerformanceRow>();
        items.AddRange(page.Select(r => r.Row));

        // The note counts undated receipts across all rows in the window, not just the current
        // page, and is omitted when there are none.
        var noExpectedDate = rows.Count(x => x.Expected is null);
        var note = noExpectedDate == 0 ? null
            : $"{noExpectedDate} goods receipt(s) had no expected date and are excluded from the on-time figures.";
        return (new SupplierPerformanceList(items, meta), note);
    }

    /// <summary>
    /// Supplier comes from the receipt, falling back to the order's supplier. Warehouse comes from
    /// the receipt only, and a missing id becomes "".
    /// </summary>
    private static List<DimensionValue> PerformanceDimensions(
        IReadOnlyList<string> groupBy, GoodsReceiptProjection r, PurchaseOrderProjection o) =>
        groupBy.Select(g => g switch
        {
            "supplier" => new DimensionValue(g, r.SupplierId ?? o.SupplierId, r.SupplierName ?? o.SupplierName),
            _ => new DimensionValue(g, r.WarehouseId ?? "", r.WarehouseLabel), // "warehouse"
        }).ToList();

    // ------------------------------------------------------------------
    //  Projection → reference entity shapes
    // ------------------------------------------------------------------

    private static EntityRef? Warehouse(string? id, string? label) =>
        id is null ? null : new EntityRef(id, "warehouse", label);
    /// <summary>
    /// Gross is derived as net plus tax in both transaction and base currency rather than read from
    /// the projection.
    /// </summary>
    private static PurchaseOrder ToOrder(string connectionId, PurchaseOrderProjection o) =>
        new(o.Id, new SourceRef(connectionId, o.EntityType, o.SourceId), o.UpdatedUtc,
            Number: o.Number,
            Supplier: new EntityRef(o.SupplierId, "party", o.SupplierName),
            OrderDate: ReferencePaging.Iso(o.OrderDate), ExpectedDate: ReferencePaging.Iso(o.ExpectedDate),
            Warehouse: Warehouse(o.WarehouseId, o.WarehouseLabel), Status: o.Status, SourceStatus: o.SourceStatus,
            Currency: o.Currency, BaseCurrency: o.BaseCurrency,
            ExchangeRate: ReferencePaging.Rate(o.ExchangeRate),
            Net: DualAmount.Of(o.Net, o.NetBase), Tax: DualAmount.Of(o.Tax, o.TaxBase),
            Gross: DualAmount.Of(o.Net + o.Tax, o.NetBase + o.TaxBase),
            LineCount: o.LineCount);

    /// <summary>
    /// The order's number is the label on the line's parent reference, and the product reference is
    /// null when the line has no ProductId.
    /// </summary>
    private static PurchaseOrderLine ToLine(
        string connectionId, PurchaseOrderLineProjection l, PurchaseOrderProjection o) =>
        new(l.Id, new SourceRef(connectionId, l.EntityType, l.SourceId), l.UpdatedUtc,
            PurchaseOrder: new EntityRef(o.Id, "purchase_order", o.Number),
            LineNumber: l.LineNumber,
            Product: l.ProductId is null ? null : new EntityRef(l.ProductId, "product", l.ProductLabel),
            Ordered: Quantity.Of(l.Ordered, l.Unit), Received: Quantity.Of(l.Received, l.Unit),
            Cancelled: Quantity.Of(l.Cancelled, l.Unit),
            UnitPrice: DualAmount.Of(l.UnitPrice, l.UnitPriceBase),
            Net: DualAmount.Of(l.Net, l.NetBase), ExpectedDate: ReferencePaging.Iso(l.ExpectedDate));

    /// <summary>
    /// The order and supplier references are null when the receipt lacks the matching id; the
    /// warehouse helper applies the same rule.
    /// </summary>
    private static GoodsReceipt ToReceipt(string connectionId, GoodsReceiptProjection r) =>
        new(r.Id, new SourceRef(connectionId, r.EntityType, r.SourceId), r.UpdatedUtc,
            Number: r.Number,
            PurchaseOrder: r.PurchaseOrderId is null ? null
                : new EntityRef(r.PurchaseOrderId, "purchase_order", r.PurchaseOrderLabel),
            Supplier: r.SupplierId is null ? null : new EntityRef(r.SupplierId, "party", r.SupplierName),
            Warehouse: Warehouse(r.WarehouseId, r.WarehouseLabel),
            ReceivedAt: r.ReceivedAt, ReceivedDate: ReferencePaging.Iso(r.ReceivedDate),
            Status: r.Status, SourceStatus: r.SourceStatus);

    // ------------------------------------------------------------------
    //  Math and lookup helpers
    // ------------------------------------------------------------------

    internal static decimal RemainingShare(decimal net, decimal ordered, decimal remaining) =>
        ordered == 0m ? 0m : net / ordered * remaining;

    /// <summary>
    /// Loads every order without a window and scans linearly for the first Id match. On a miss it
    /// throws a not-found error that names the order listing tool.
    /// </summary>
    private static async Task<PurchaseOrderProjection> RequireOrderAsync(
        string id, IProcurementProjectionReader reader, CancellationToken ct) =>
        (await reader.GetPurchaseOrdersAsync(null, null, ct)).FirstOrDefault(o => o.Id == id)
        ?? throw ReferencePaging.NotFound("purchase order", id, "procurement_list_purchase_orders");
}
