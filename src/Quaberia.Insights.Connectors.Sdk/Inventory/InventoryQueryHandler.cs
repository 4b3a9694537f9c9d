/*
 * Answers inventory tool calls by sending a tool id to one of seven handlers. Each handler reads
 * snapshots from the projection reader, filters them by the JSON arguments, builds contract rows
 * and returns one page of them. The stock level, movement and lot lists map projections to
 * source-referenced records and page them with ReferencePaging.SortAndPage. The valuation,
 * reorder, cover and ageing reports build tuples that carry sort fields beside each row, order
 * them with ReferencePaging.OrderReport, page them with ReferencePaging.Page, and return only the
 * rows. The class holds no mutable state; its static arrays only bound the accepted argument
 * values.
 */
using System.Text.Json;
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Documents;
using Quaberia.Insights.Contracts.Inventory;

namespace Quaberia.Insights.Connectors.Sdk.Inventory;

/// <summary>
/// Executes the inventory query tools a connector can advertise against that connector's
/// <see cref="IInventoryProjectionReader"/>. Every handler pages deterministically, orders report rows
/// by an allow-listed <c>order_by</c> with the dimension key as the default and tie-breaker,
/// rejects invalid query arguments as <c>invalid_query_arguments</c>, and reports report-level
/// caveats through <see cref="PluginQueryResult.Warnings"/>.
/// </summary>
/// <remarks>
/// Quantities are reported in the projection's unit; report rows are grouped per unit.
/// Monetary totals are per currency.
/// </remarks>
public static class InventoryQueryHandler
{
    /// <summary>Default page size.</summary>
    public const int DefaultPageSize = 50;

    /// <summary>
    /// Accepted group_by values. ValuationDimensions treats any value other than product or
    /// warehouse as the category dimension, so this list is what keeps that fallback meaning
    /// category.
    /// </summary>
    internal static readonly string[] ValuationGroupBys = ["product", "warehouse", "category"];
    /// <summary>
    /// Each order-by list pairs with the sortKey switch in its handler. "dimension_key" is the
    /// default and falls to the switch's discard arm, which sorts by the item or group key.
    /// </summary>
    internal static readonly string[] ValuationOrderBys =
        ["dimension_key", "product", "warehouse", "quantity", "inventory_value", "valuation_method"];
    internal static readonly string[] ReorderOrderBys =
        ["dimension_key", "product", "warehouse", "available", "reorder_point",
            "suggested_order_quantity", "preferred_supplier"];
    internal static readonly string[] CoverOrderBys =
        ["dimension_key", "product", "warehouse", "available", "average_daily_demand", "days_cover"];
    internal static readonly string[] AgeingOrderBys =
        ["dimension_key", "product", "warehouse", "age_0_30", "age_31_90", "age_91_180",
            "age_181_plus", "unaged_quantity"];

    /// <summary>
    /// Movement types that count as demand in CoverAsync. Negative movements of any other type are
    /// ignored by the cover report.
    /// </summary>
    private static readonly string[] DemandTypes = ["issue", "production"];

    /// <summary>
    /// Returns the payload as object alongside an optional truncation text. Only the ageing report
    /// can produce a non-null truncation. An unknown tool id throws query_not_supported before the
    /// reader is touched.
    /// </summary>
    public static async Task<(object Payload, string? Truncation)> ExecuteAsync(
        string toolId, string connectionId, JsonElement args,
        IInventoryProjectionReader reader, CancellationToken ct)
    {
        switch (toolId)
        {
            case "inventory_list_stock_levels":
                return (await ListStockLevelsAsync(connectionId, args, reader, ct), null);
            case "inventory_list_stock_movements":
                return (await ListMovementsAsync(connectionId, args, reader, ct), null);
            case "inventory_list_lots":
                return (await ListLotsAsync(connectionId, args, reader, ct), null);
            case "inventory_get_valuation":
                return (await ValuationAsync(args, reader, ct), null);
            case "inventory_get_reorder_candidates":
                return (await ReorderAsync(args, reader, ct), null);
            case "inventory_get_stock_cover":
                return (await CoverAsync(args, reader, ct), null);
            case "inventory_get_stock_ageing":
                // Passed through as is because AgeingAsync already returns the payload with its
                // own truncation text.
                return await AgeingAsync(args, reader, ct);
            default:
                throw new PluginQueryException(
                    "query_not_supported", $"Query '{toolId}' is not supported by this connector.");
        }
    }

    /// <summary>
    /// Convenience: execute and wrap into a connection-scoped
    /// <see cref="PluginQueryResult"/>.
    /// </summary>
    public static async Task<PluginQueryResult> ResultAsync(
        string toolId, string connectionId, JsonElement args,
        IInventoryProjectionReader reader, string? baseCurrency, CancellationToken ct)
    {
        // A truncation text becomes the single entry of the warnings list, and no truncation gives
        // an empty list. baseCurrency is handed to the result unchanged.
        var (payload, truncation) = await ExecuteAsync(toolId, connectionId, args, reader, ct);
        return new PluginQueryResult(payload, baseCurrency,
            truncation is null ? [] : [truncation]);
    }

    /// <summary>
    /// Filter applies product_ids and warehouse_ids first. Items with zero on hand are then dropped
    /// unless include_zero is set, while negative balances stay in the list.
    /// </summary>
    private static async Task<StockBalanceList> ListStockLevelsAsync(
        string connectionId, JsonElement args, IInventoryProjectionReader reader, CancellationToken ct)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var includeZero = QueryArgs.OptionalBool(args, "include_zero");
        var matched = Filter(await reader.GetStockItemsAsync(ct), args)
            .Where(s => ReferencePaging.Matches(query, s.Id, s.ProductId, s.ProductLabel))
            .Where(s => includeZero || s.OnHand != 0m)
            .ToList();

        // Sorting and paging are given the projection id and its update time as selectors. Rows
        // are mapped only after paging, so only the returned page is converted.
        var (page, pageInfo) = ReferencePaging.SortAndPage(args, matched, s => s.Id, s => s.UpdatedUtc);
        var rows = new List<StockBalance>();
        rows.AddRange(page.Select(s => ToBalance(connectionId, s)));
        return new StockBalanceList(rows, pageInfo);
    }

    private static async Task<StockMovementList> ListMovementsAsync(
        string connectionId, JsonElement args, IInventoryProjectionReader reader, CancellationToken ct)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var productIds = QueryArgs.OptionalStringArray(args, "product_ids");
        var warehouseIds = QueryArgs.OptionalStringArray(args, "warehouse_ids");
        var types = QueryArgs.OptionalStringArray(args, "types", MovementTypes.All);
        // The same from and to values go to the reader and to InWindow below. Whatever the reader
        // returns, only movements whose occurred date lies in the window survive.
        var (from, to) = ReferencePaging.Window(args);
        var matched = (await reader.GetStockMovementsAsync(from, to, ct))
            .Where(m => ReferencePaging.Matches(query,
                m.Id, m.ProductId, m.ProductLabel, m.DocumentLabel, m.LotNumber))
            .Where(m => productIds.Count == 0 || productIds.Contains(m.ProductId))
            .Where(m => warehouseIds.Count == 0 || (m.WarehouseId is { } wh && warehouseIds.Contains(wh)))
            .Where(m => types.Count == 0 || types.Contains(m.MovementType))
            .Where(m => ReferencePaging.InWindow(m.OccurredDate, from, to))
            .ToList();

        // Movements get an extra PeriodPin argument that the other list tools don't pass.
        var (page, pageInfo) = ReferencePaging.SortAndPage(
            args, matched, m => m.Id, m => m.UpdatedUtc, ReferencePaging.PeriodPin(args));
        var rows = new List<StockMovement>();
        rows.AddRange(page.Select(m => ToMovement(connectionId, m)));
        return new StockMovementList(rows, pageInfo);
    }

    private static async Task<LotList> ListLotsAsync(
        string connectionId, JsonElement args, IInventoryProjectionReader reader, CancellationToken ct)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var productIds = QueryArgs.OptionalStringArray(args, "product_ids");
        var warehouseIds = QueryArgs.OptionalStringArray(args, "warehouse_ids");
        var expiringWithin = QueryArgs.OptionalInt(args, "expiring_within_days");
        // A negative day count is rejected. Zero sets the horizon to company today, so it matches
        // lots expiring today or earlier.
        if (expiringWithin is < 0)
            throw new PluginQueryException("invalid_query_arguments",
                "expiring_within_days must be 0 or more.");
        // Example: expiring_within_days = 7 gives a horizon of today plus 7. Any lot whose expiry
        // date falls on or before that matches, including lots already expired. Lots without an
        // expiry date are dropped whenever the argument is given.
        var horizon = expiringWithin is null
            ? (DateOnly?)null
            : ReferencePaging.CompanyToday(args).AddDays(expiringWithin.Value);
        var matched = (await reader.GetLotsAsync(ct))
            .Where(l => ReferencePaging.Matches(query,
                l.Id, l.LotNumber, l.SerialNumber, l.ProductId, l.ProductLabel))
            .Where(l => productIds.Count == 0 || productIds.Contains(l.ProductId))
            .Where(l => warehouseIds.Count == 0 || (l.WarehouseId is { } wh && warehouseIds.Contains(wh)))
            .Where(l => horizon is null || (l.ExpiryDate is { } expiry && expiry <= horizon))
            .ToList();

        var (page, pageInfo) = ReferencePaging.SortAndPage(args, matched, l => l.Id, l => l.UpdatedUtc);
        var rows = new List<Lot>();
        rows.AddRange(page.Select(l => ToLot(connectionId, l)));
        return new LotList(rows, pageInfo);
    }

    private static async Task<ValuationList> ValuationAsync(
        JsonElement args, IInventoryProjectionReader reader, CancellationToken ct)
    {
        // Distinct keeps a repeated group_by value from adding the same dimension twice to the
        // key. If the list is empty, every item gets the same empty dimension key and groups only
        // by unit, currency and method.
        var groupBy = QueryArgs.OptionalStringArray(args, "group_by", ValuationGroupBys).Distinct().ToList();
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", ValuationOrderBys);
        var sortDirection = ReferencePaging.SortDirection(args);
        var items = await reader.GetStockItemsAsync(ct);

        // Items without a value are left out of the valuation. The group key also holds unit,
        // currency and valuation method, so one product held in two currencies or under two
        // methods gives two rows.
        var grouped = items
            .Where(s => s.Value is not null)
            .GroupBy(s => (
                Key: DimensionKey(ValuationDimensions(groupBy, s)),
                s.Unit, Currency: s.Currency!, s.ValuationMethod));
        var rows = grouped.Select(g =>
        {
            // Labels and dimensions come from the group's first item. This is why product or
            // warehouse labels are filled only when that dimension is part of group_by, where
            // every item in the group shares it.
            var first = g.First();
            var quantity = g.Sum(s => s.OnHand);
            // Rounding happens once on the summed value, not per item.
            var value = MoneyRounding.Round(g.Sum(s => s.Value!.Value));
            return (
                Order: $"{g.Key.Key}|{g.Key.Unit}|{g.Key.ValuationMethod}",
                quantity, value,
                productLabel: groupBy.Contains("product") ? first.ProductLabel ?? first.ProductId : "",
                warehouseLabel: groupBy.Contains("warehouse") ? first.WarehouseLabel ?? first.WarehouseId ?? "" : "",
                Row: new ValuationRow(
                    null, null, ValuationDimensions(groupBy, first),
                    groupBy.Contains("product") ? Product(first.ProductId, first.ProductLabel) : null,
                    groupBy.Contains("warehouse") ? Warehouse(first.WarehouseId, first.WarehouseLabel) : null,
                    Quantity.Of(quantity, g.Key.Unit), Money.Of(value, g.Key.Currency), g.Key.ValuationMethod));
        }).ToList();

        // Selects what rows are compared by. For product and warehouse ordering, labels fall back
        // to ids, or to "" when the dimension isn't grouped.
        Func<(string Order, decimal Quantity, decimal Value, string ProductLabel, string WarehouseLabel, ValuationRow Row), IComparable> sortKey =
            orderBy switch
            {
                "product" => r => r.ProductLabel,
                "warehouse" => r => r.WarehouseLabel,
                "quantity" => r => r.Quantity,
                "inventory_value" => r => r.Value,
                "valuation_method" => r => r.Row.ValuationMethod!,
                _ => r => r.Order,
            };
        // Rows are partitioned by "currency|unit" so amounts in different currencies or units are
        // never interleaved. Within each partition they are ordered by sortKey, ties are broken by
        // the composite Order key, and the result is paged.
        var (page, pageInfo) = ReferencePaging.Page(
            args, ReferencePaging.OrderReport(rows,
                r => r.Row.InventoryValue.Currency + "|" + r.Row.Quantity.Unit,
                sortKey,
                r => r.Order, sortDirection));
        var list = new List<ValuationRow>();
        list.AddRange(page.Select(r => r.Row));
        return new ValuationList(list, pageInfo);
    }

    private static async Task<ReorderCandidateList> ReorderAsync(
        JsonElement args, IInventoryProjectionReader reader, CancellationToken ct)
    {
        // include_on_order defaults to true, so open purchase quantities count unless the caller
        // turns them off.
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", ReorderOrderBys);
        var sortDirection = ReferencePaging.SortDirection(args);
        var includeOnOrder = QueryArgs.OptionalBool(args, "include_on_order", fallback: true);
        // An item qualifies only with a positive reorder point and a stock figure strictly below
        // it. Example: on hand 10, allocated 4, on order 3, reorder point 8 gives available 6 and
        // projected 9. With on-order counted, 9 < 8 fails; without it, 6 < 8 qualifies.
        var candidates = Filter(await reader.GetStockItemsAsync(ct), args)
            .Where(s => s.ReorderPoint is > 0m &&
                        (includeOnOrder ? Projected(s) : Available(s)) < s.ReorderPoint.Value)
            .Select(s =>
            {
                var item = ItemKey(s);
                return (Item: item, S: s, Row: new ReorderCandidateRow(
                    null, null, ItemDimensions(s),
                    Product(s.ProductId, s.ProductLabel), Warehouse(s.WarehouseId, s.WarehouseLabel),
                    Quantity.Of(Available(s), s.Unit), Optional(s.OnOrder, s.Unit),
                    Quantity.Of(Projected(s), s.Unit), Quantity.Of(s.ReorderPoint.Value, s.Unit),
                    s.ReorderQuantity is > 0m ? Quantity.Of(s.ReorderQuantity.Value, s.Unit) : null,
                    s.PreferredSupplierId is { } supplier
                        ? new EntityRef(supplier, "party", s.PreferredSupplierName) : null));
            })
            .ToList();
        Func<(string Item, StockItemProjection S, ReorderCandidateRow Row), IComparable> sortKey =
            orderBy switch
            {
                "product" => r => r.S.ProductLabel ?? r.S.ProductId,
                "warehouse" => r => r.S.WarehouseLabel ?? r.S.WarehouseId ?? "",
                "available" => r => Available(r.S),
                "reorder_point" => r => r.S.ReorderPoint!.Value,
                "suggested_order_quantity" => r => r.S.ReorderQuantity is > 0m ? r.S.ReorderQuantity!.Value : -1m,
                "preferred_supplier" => r => r.S.PreferredSupplierName ?? r.S.PreferredSupplierId ?? "",
                _ => r => r.Item,
            };
        var (page, pageInfo) = ReferencePaging.Page(
            args, ReferencePaging.OrderReport(candidates, r => r.S.Unit, sortKey, r => r.Item, sortDirection));
        var list = new List<ReorderCandidateRow>();
        list.AddRange(page.Select(r => r.Row));
        return new ReorderCandidateList(list, pageInfo);
    }

    private static async Task<StockCoverList> CoverAsync(
        JsonElement args, IInventoryProjectionReader reader, CancellationToken ct)
    {
        // lookback_days defaults to 90 and must lie between 1 and 3660. The lower bound also keeps
        // the divisions below from dividing by zero.
        var lookback = QueryArgs.OptionalInt(args, "lookback_days") ?? 90;
        if (lookback is < 1 or > 3660)
            throw new PluginQueryException("invalid_query_arguments",
                "lookback_days must be between 1 and 3660.");
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", CoverOrderBys);
        var sortDirection = ReferencePaging.SortDirection(args);
        var end = ReferencePaging.CompanyToday(args);
        // The window runs from lookback days before company today up to today. It is passed both
        // to the reader and to InWindow.
        var start = end.AddDays(-lookback);
        var movements = await reader.GetStockMovementsAsync(start, end, ct);
        // Demand = units that left: registered issues and production component usage.
        var demand = movements
            .Where(m => ReferencePaging.InWindow(m.OccurredDate, start, end) && m.Quantity < 0m &&
                        DemandTypes.Contains(m.MovementType))
            .GroupBy(m => (m.ProductId, m.WarehouseId))
            .ToDictionary(g => g.Key, g => -g.Sum(m => m.Quantity));
        var rows = Filter(await reader.GetStockItemsAsync(ct), args)
            .Select(s =>
            {
                // When an item has no demand, TryGetValue leaves total at zero.
                demand.TryGetValue((s.ProductId, s.WarehouseId), out var total);
                // Example: available 50 with 30 units of demand over 90 days gives an average of
                // 0.3333 and days cover of 50 × 90 / 30 = 150.00. Days cover is computed from the
                // unrounded total, not from the rounded average. It is null when there was no
                // demand, and negative when available is negative.
                var averageDailyDemand = Math.Round(total / lookback, 4, MidpointRounding.AwayFromZero);
                var daysCover = total == 0m
                    ? (decimal?)null
                    : Math.Round(Available(s) * lookback / total, 2, MidpointRounding.AwayFromZero);
                return (Item: ItemKey(s), S: s, averageDailyDemand, daysCover, Row: new StockCoverRow(
                    ReferencePaging.Iso(start), ReferencePaging.Iso(end), ItemDimensions(s),
                    Product(s.ProductId, s.ProductLabel), Warehouse(s.WarehouseId, s.WarehouseLabel),
                    Quantity.Of(Available(s), s.Unit), Quantity.Of(averageDailyDemand, s.Unit),
                    daysCover?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            })
            .ToList();
        Func<(string Item, StockItemProjection S, decimal AverageDailyDemand, decimal? DaysCover, StockCoverRow Row), IComparable> sortKey =
            orderBy switch
            {
                "product" => r => r.S.ProductLabel ?? r.S.ProductId,
                "warehouse" => r => r.S.WarehouseLabel ?? r.S.WarehouseId ?? "",
                "available" => r => Available(r.S),
                "average_daily_demand" => r => r.AverageDailyDemand,
                "days_cover" => r => r.DaysCover ?? -1m,
                _ => r => r.Item,
            };
        var (page, pageInfo) = ReferencePaging.Page(
            args, ReferencePaging.OrderReport(rows, r => r.S.Unit, sortKey, r => r.Item, sortDirection));
        var list = new List<StockCoverRow>();
        list.AddRange(page.Select(r => r.Row));
        return new StockCoverList(list, pageInfo);
    }

    private static async Task<(object Payload, string? Truncation)> AgeingAsync(
        JsonElement args, IInventoryProjectionReader reader, CancellationToken ct)
    {
        var orderBy = QueryArgs.OptionalEnum(args, "order_by", "dimension_key", AgeingOrderBys);
        var sortDirection = ReferencePaging.SortDirection(args);
        var today = ReferencePaging.CompanyToday(args);
        // All receipts that still have remaining quantity are read, with no date window. For each
        // product and warehouse they are sorted newest first, and ordinal id breaks ties on the
        // same date so the attribution order is repeatable.
        var receipts = (await reader.GetStockMovementsAsync(null, null, ct))
            .Where(m => m.Quantity > 0m && m.Remaining > 0m)
            .GroupBy(m => (m.ProductId, m.WarehouseId))
            .ToDictionary(g => g.Key, g => g
                .OrderByDescending(m => m.OccurredDate).ThenByDescending(m => m.Id, StringComparer.Ordinal)
                .ToList());
        // Counts items with negative on hand for the truncation text at the end.
        var negative = 0;
        var rows = new List<(string Item, StockItemProjection S, decimal[] Buckets, StockAgeingRow Row)>();
        // Items with zero on hand give no ageing row.
        foreach (var s in Filter(await reader.GetStockItemsAsync(ct), args).Where(s => s.OnHand != 0m))
        {
            // FIFO: attribute each remaining on-hand unit to the newest outstanding
            // receipt(s), so the unbucketed remainder is the oldest stock.
            var buckets = new decimal[5];
            if (s.OnHand < 0m)
            {
                negative++; // surfaced as a truncation below; reported as zero-age buckets here
            }
            else
            {
                var remainder = s.OnHand;
                // A product and warehouse pair with no outstanding receipts gets an empty
                // sequence, so all of its on hand lands in the unaged bucket.
                foreach (var receipt in receipts.GetValueOrDefault((s.ProductId, s.WarehouseId)) ?? [])
                {
                    if (remainder <= 0m) break;
                    // Example: on hand 150, with receipts newest first of 40 remaining at age 10,
                    // 50 at age 100 and 30 at age 200. That puts 40 in bucket 0, 50 in bucket 2
                    // and 30 in bucket 3, leaving 30 unaged.
                    var take = Math.Min(remainder, receipt.Remaining);
                    var age = today.DayNumber - receipt.OccurredDate.DayNumber;
                    // Ages up to 30 days go to bucket 0, 31–90 to bucket 1, 91–180 to bucket 2 and
                    // older to bucket 3. A receipt dated after today has a negative age and lands
                    // in bucket 0.
                    var bucket = age <= 30 ? 0 : age <= 90 ? 1 : age <= 180 ? 2 : 3;
                    buckets[bucket] += take;
                    remainder -= take;
                }
                buckets[4] = remainder; // not covered by outstanding receipts: unaged, not guessed
            }
            rows.Add((ItemKey(s), s, buckets, new StockAgeingRow(
                null, null, ItemDimensions(s),
                Product(s.ProductId, s.ProductLabel), Warehouse(s.WarehouseId, s.WarehouseLabel),
                Quantity.Of(buckets[0], s.Unit), Quantity.Of(buckets[1], s.Unit),
                Quantity.Of(buckets[2], s.Unit), Quantity.Of(buckets[3], s.Unit),
                Quantity.Of(buckets[4], s.Unit))));
        }

        Func<(string Item, StockItemProjection S, decimal[] Buckets, StockAgeingRow Row), IComparable> sortKey =
            orderBy switch
            {
                "product" => r => r.S.ProductLabel ?? r.S.ProductId,
                "warehouse" => r => r.S.WarehouseLabel ?? r.S.WarehouseId ?? "",
                "age_0_30" => r => r.Buckets[0],
                "age_31_90" => r => r.Buckets[1],
                "age_91_180" => r => r.Buckets[2],
                "age_181_plus" => r => r.Buckets[3],
                "unaged_quantity" => r => r.Buckets[4],
                _ => r => r.Item,
            };
        var (page, pageInfo) = ReferencePaging.Page(
            args, ReferencePaging.OrderReport(rows, r => r.S.Unit, sortKey, r => r.Item, sortDirection));
        var list = new List<StockAgeingRow>();
        list.AddRange(page.Select(r => r.Row));
        var payload = new StockAgeingList(list, pageInfo);
        // Only this report returns a truncation text. It states how many items were reported with
        // zero age buckets because their stock was negative.
        return (payload, negative == 0 ? null :
            $"{negative} item(s) have negative stock on hand and are reported with zero age buckets.");
    }

    /// <summary>
    /// Narrows stock items by product_ids and warehouse_ids and is used by the stock level,
    /// reorder, cover and ageing handlers. When warehouse_ids is given, items without a warehouse
    /// are excluded.
    /// </summary>
    private static IEnumerable<StockItemProjection> Filter(
        IEnumerable<StockItemProjection> items, JsonElement args)
    {
        var productIds = QueryArgs.OptionalStringArray(args, "product_ids");
        var warehouseIds = QueryArgs.OptionalStringArray(args, "warehouse_ids");
        return items
            .Where(s => productIds.Count == 0 || productIds.Contains(s.ProductId))
            .Where(s => warehouseIds.Count == 0 || (s.WarehouseId is { } wh && warehouseIds.Contains(wh)));
    }

    /// <summary>
    /// A missing allocation counts as zero. Projected then adds on-order quantity, which is also
    /// zero when missing.
    /// </summary>
    private static decimal Available(StockItemProjection s) => s.OnHand - (s.Allocated ?? 0m);
    private static decimal Projected(StockItemProjection s) => Available(s) + (s.OnOrder ?? 0m);

    /// <summary>
    /// Default sort and tie-break key for per-item reports. A null warehouse concatenates as empty,
    /// so the key becomes "P1|".
    /// </summary>
    private static string ItemKey(StockItemProjection s) => s.ProductId + "|" + s.WarehouseId;

    /// <summary>
    /// Only dimension values are joined, not their names. Grouping relies on group_by giving the
    /// dimensions the same order for every item.
    /// </summary>
    private static string DimensionKey(IEnumerable<DimensionValue> dimensions) =>
        string.Join("|", dimensions.Select(d => d.Value));

    /// <summary>
    /// The warehouse dimension is added only when the item has a warehouse, so the list holds one
    /// or two entries.
    /// </summary>
    private static List<DimensionValue> ItemDimensions(StockItemProjection s) =>
        [
            new DimensionValue("product", s.ProductId, s.ProductLabel),
            .. s.WarehouseId is { } warehouse
                ? new[] { new DimensionValue("warehouse", warehouse, s.WarehouseLabel) }
                : Array.Empty<DimensionValue>(),
        ];

    /// <summary>
    /// A missing warehouse or category becomes "", so all such items fall into one group under that
    /// dimension.
    /// </summary>
    private static List<DimensionValue> ValuationDimensions(IReadOnlyList<string> groupBy, StockItemProjection s) =>
        groupBy.Select(g => g switch
        {
            "product" => new DimensionValue(g, s.ProductId, s.ProductLabel),
            "warehouse" => new DimensionValue(g, s.WarehouseId ?? "", s.WarehouseLabel),
            _ => new DimensionValue(g, s.Category ?? "", s.Category),
        }).ToList();

    private static EntityRef Product(string id, string? label) => new(id, "product", label);
    /// <summary>
    /// Returns null for a missing warehouse id, which lets row constructors take it directly.
    /// </summary>
    private static EntityRef? Warehouse(string? id, string? label) =>
        id is null ? null : new EntityRef(id, "warehouse", label);

    private static Quantity? Optional(decimal? value, string unit) =>
        value is { } v ? Quantity.Of(v, unit) : null;

    /// <summary>
    /// Available is derived here rather than read from the projection. The source reference carries
    /// the connection id, entity type and source id, with its last two fields null.
    /// </summary>
    private static StockBalance ToBalance(string connectionId, StockItemProjection s) => new(
        s.Id, new SourceRef(connectionId, s.EntityType, s.SourceId, null, null), s.UpdatedUtc,
        Product(s.ProductId, s.ProductLabel), Warehouse(s.WarehouseId, s.WarehouseLabel),
        Quantity.Of(s.OnHand, s.Unit), Optional(s.Allocated, s.Unit),
        Quantity.Of(Available(s), s.Unit), Optional(s.OnOrder, s.Unit), null,
        Optional(s.ReorderPoint, s.Unit));

    /// <summary>
    /// The unit cost is wrapped with the movement's own currency. A document reference without a
    /// type falls back to "document", and lot references use the lot number as their label.
    /// </summary>
    private static StockMovement ToMovement(string connectionId, StockMovementProjection m) => new(
        m.Id, new SourceRef(connectionId, m.EntityType, m.SourceId, null, null), m.UpdatedUtc,
        Product(m.ProductId, m.ProductLabel), Warehouse(m.WarehouseId, m.WarehouseLabel),
        m.OccurredAt, ReferencePaging.Iso(m.OccurredDate), m.MovementType, Quantity.Of(m.Quantity, m.Unit),
        m.UnitCost is { } cost ? Money.Of(cost, m.Currency) : null,
        m.DocumentId is { } doc ? new EntityRef(doc, m.DocumentType ?? "document", m.DocumentLabel) : null,
        m.LotId is { } lot ? new EntityRef(lot, "lot", m.LotNumber) : null);

    /// <summary>
    /// Expiry and received dates are converted through ReferencePaging.Iso, the same helper the
    /// movement and report dates use.
    /// </summary>
    private static Lot ToLot(string connectionId, LotProjection l) => new(
        l.Id, new SourceRef(connectionId, l.EntityType, l.SourceId, null, null), l.UpdatedUtc,
        Product(l.ProductId, l.ProductLabel), Warehouse(l.WarehouseId, l.WarehouseLabel),
        l.LotNumber, l.SerialNumber, ReferencePaging.Iso(l.ExpiryDate), ReferencePaging.Iso(l.ReceivedDate),
        Quantity.Of(l.Quantity, l.Unit), l.Status, l.SourceStatus);
}
