/*
 * Adapts the shared ProjectionStore to the connector SDK's projection reader interfaces for a
 * single connection. Each read method forwards to the matching store method with the connection id
 * fixed at construction, so callers never pass or choose an id themselves. The reader keeps no
 * cache or other state beyond the store and that id, so every call goes to the store afresh.
 */
using Microsoft.Data.Sqlite;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;

namespace Quaberia.Insights.Gateway.Service.Projections;

/// <summary>
/// The gateway-side <see cref="IProjectionReader"/>: reads the durable <see cref="ProjectionStore"/>
/// <b>scoped to one connection</b>. Every method filters on the connection id captured at
/// construction so no caller can read another connection's rows.
/// </summary>
public sealed class SqliteProjectionReader :
    IProjectionReader,
    IInventoryProjectionReader,
    IPartiesProjectionReader,
    ICatalogProjectionReader,
    IDocumentsProjectionReader,
    ISalesOrdersProjectionReader,
    IProcurementProjectionReader
{
    /// <summary>
    /// Shared with other readers and writers; this class only reads through it and never disposes
    /// it.
    /// </summary>
    private readonly ProjectionStore _store;
    /// <summary>
    /// Passed as the first argument of every store call, and readonly, so an instance stays bound
    /// to one connection for its whole life.
    /// </summary>
    private readonly string _connectionId;

    /// <summary>
    /// The id is stored as given, with no check, so a separate instance is needed for each
    /// connection.
    /// </summary>
    public SqliteProjectionReader(ProjectionStore store, string connectionId)
    {
        _store = store;
        _connectionId = connectionId;
    }

    public Task<IReadOnlyList<StockItemProjection>> GetStockItemsAsync(CancellationToken ct) =>
        _store.GetStockItemsAsync(_connectionId, ct);

    public Task<IReadOnlyList<StockMovementProjection>> GetStockMovementsAsync(
        DateOnly? from, DateOnly? toExclusive, CancellationToken ct) =>
        _store.GetStockMovementsAsync(_connectionId, ct);

    public Task<IReadOnlyList<LotProjection>> GetLotsAsync(CancellationToken ct) =>
        _store.GetLotsAsync(_connectionId, ct);

    public Task<IReadOnlyList<PartyProjection>> GetPartiesAsync(CancellationToken ct) =>
        _store.GetPartiesAsync(_connectionId, ct);

    public Task<IReadOnlyList<ActivityProjection>> GetActivitiesAsync(
        IReadOnlyList<string> partyIds, CancellationToken ct) =>
        _store.GetActivitiesAsync(_connectionId, ct);

    public Task<IReadOnlyList<ProductProjection>> GetProductsAsync(CancellationToken ct) =>
        _store.GetProductsAsync(_connectionId, ct);

    public Task<IReadOnlyList<PriceProjection>> GetPricesAsync(CancellationToken ct) =>
        _store.GetPricesAsync(_connectionId, ct);

    /// <summary>
    /// The direction is forwarded, but the hint is not: the store receives only the connection id
    /// and direction.
    /// </summary>
    public Task<IReadOnlyList<DocumentProjection>> GetDocumentsAsync(
        string direction, DocumentFilterHint hint, CancellationToken ct) =>
        _store.GetDocumentsAsync(_connectionId, direction, ct);

    /// <summary>
    /// The document ids are not forwarded, so the store call is scoped only by connection and
    /// direction.
    /// </summary>
    public Task<IReadOnlyList<DocumentLineProjection>> GetLinesAsync(
        string direction, IReadOnlyList<string> documentIds, CancellationToken ct) =>
        _store.GetDocumentLinesAsync(_connectionId, direction, ct);

    public Task<IReadOnlyList<AllocationProjection>> GetAllocationsAsync(
        string direction, DocumentFilterHint hint, CancellationToken ct) =>
        _store.GetAllocationsAsync(_connectionId, direction, ct);

    /// <summary>
    /// Orders and their lines come from separate store calls, so a caller joining them reads two
    /// independent results.
    /// </summary>
    public Task<IReadOnlyList<SalesOrderProjection>> GetSalesOrdersAsync(CancellationToken ct) =>
        _store.GetSalesOrdersAsync(_connectionId, ct);

    public Task<IReadOnlyList<SalesOrderLineProjection>> GetSalesOrderLinesAsync(CancellationToken ct) =>
        _store.GetSalesOrderLinesAsync(_connectionId, ct);

    public Task<IReadOnlyList<QuoteProjection>> GetQuotesAsync(
        DateOnly? from, DateOnly? toExclusive, CancellationToken ct) =>
        _store.GetQuotesAsync(_connectionId, ct);

    public Task<IReadOnlyList<PurchaseOrderProjection>> GetPurchaseOrdersAsync(
        DateOnly? from, DateOnly? toExclusive, CancellationToken ct) =>
        _store.GetPurchaseOrdersAsync(_connectionId, ct);

    public Task<IReadOnlyList<PurchaseOrderLineProjection>> GetPurchaseOrderLinesAsync(CancellationToken ct) =>
        _store.GetPurchaseOrderLinesAsync(_connectionId, ct);

    /// <summary>
    /// Like every method here, it hands the cancellation token straight through to the store.
    /// </summary>
    public Task<IReadOnlyList<GoodsReceiptProjection>> GetGoodsReceiptsAsync(CancellationToken ct) =>
        _store.GetGoodsReceiptsAsync(_connectionId, ct);
}
