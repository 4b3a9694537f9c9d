using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Config;

namespace Quaberia.Insights.Gateway.Service.Projections;

/// <summary>One family's last successful sync and its last error (null once a sync succeeds).</summary>
public sealed record SyncStateRow(string Family, DateTime? LastSyncUtc, string? LastError);

/// <summary>
/// The gateway's durable local store, <c>projections.db</c> (SQLite) under the data directory:
/// the last accepted config snapshot, each connection's per-family cursor and sync status, and
/// the projected rows of every family, kept as JSON keyed by connection, family and row id.
/// </summary>
public sealed class ProjectionStore : IProjectionStore
{
    /// <summary>
    /// WAL lets readers run while a sync writes. The CHECK keeps config_snapshot to a single row,
    /// id 1. Every statement is IF NOT EXISTS, so the script can run again on an existing database.
    /// </summary>
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS config_snapshot (
            id INTEGER PRIMARY KEY CHECK (id = 1),
            version INTEGER NOT NULL,
            raw_json TEXT NOT NULL,
            fetched_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS sync_state (
            connection_id TEXT NOT NULL,
            family TEXT NOT NULL,
            cursor TEXT,
            last_sync_utc TEXT,
            last_failed_utc TEXT,
            last_error TEXT,
            PRIMARY KEY (connection_id, family));
        CREATE TABLE IF NOT EXISTS projection_row (
            connection_id TEXT NOT NULL,
            family TEXT NOT NULL,
            id TEXT NOT NULL,
            json TEXT NOT NULL,
            synced_utc TEXT NOT NULL,
            PRIMARY KEY (connection_id, family, id));
        """;

    private readonly string _dataDirectory;
    private readonly string _connectionString;
    private readonly SyncSettingsStore _syncSettings;
    /// <summary>
    /// Two first callers can both see false and both run the schema; its idempotence makes that
    /// harmless.
    /// </summary>
    private volatile bool _initialized;

    public ProjectionStore(string dataDirectory, SyncSettingsStore syncSettings)
    {
        _dataDirectory = dataDirectory;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dataDirectory, "projections.db"),
        }.ToString();
        _syncSettings = syncSettings;
    }

    /// <summary>Creates the database and its tables when missing.</summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        // Opening runs the schema on first use; the connection itself is not needed.
        await using var connection = await OpenAsync(ct);
    }

    public IProjectionReader GetReader(string connectionId) => new SqliteProjectionReader(this, connectionId);

    public TimeSpan SyncInterval(string connectionId) =>
        TimeSpan.FromSeconds(_syncSettings.EffectiveIntervalSeconds(connectionId));

    // ---- config snapshot ----

    public async Task<GatewayConfigSnapshot?> LoadConfigSnapshotAsync(CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        // ExecuteScalar gives null when no snapshot was ever saved or it was cleared; raw_json is
        // NOT NULL, so a row never yields DBNull.
        var raw = (string?)await Command(connection, "SELECT raw_json FROM config_snapshot WHERE id = 1").ExecuteScalarAsync(ct);
        return raw is null ? null : JsonSerializer.Deserialize<GatewayConfigSnapshot>(raw, GatewayJson.Options);
    }

    public async Task SaveConfigSnapshotAsync(int version, string rawJson, DateTime fetchedUtc, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await Command(connection, """
            INSERT INTO config_snapshot (id, version, raw_json, fetched_utc) VALUES (1, $version, $raw, $fetched)
            ON CONFLICT (id) DO UPDATE SET version = excluded.version, raw_json = excluded.raw_json, fetched_utc = excluded.fetched_utc
            """, ("$version", version), ("$raw", rawJson), ("$fetched", Stamp(fetchedUtc))).ExecuteNonQueryAsync(ct);
    }

    public async Task ClearConfigSnapshotAsync(CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        // After this, LoadConfigSnapshotAsync returns null until the next save.
        await Command(connection, "DELETE FROM config_snapshot").ExecuteNonQueryAsync(ct);
    }

    // ---- cursors and sync status ----

    public async Task<SyncCursor?> GetCursorAsync(string connectionId, string family, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        // A family that has only failed has a row with a NULL cursor; DBNull is not a string, so
        // that reads as null like a missing row.
        var value = await Command(connection, "SELECT cursor FROM sync_state WHERE connection_id = $c AND family = $f",
            ("$c", connectionId), ("$f", family)).ExecuteScalarAsync(ct);
        return value is string cursor ? new SyncCursor(cursor) : null;
    }

    /// <summary>
    /// Writes the batch's rows (last writer wins per row id), then moves the family's cursor on and
    /// records the sync, all in one transaction.
    /// </summary>
    public async Task UpsertBatchAsync(string connectionId, ProjectionBatch batch, DateTime syncUtc, CancellationToken ct)
    {
        // An unknown family throws here, before any connection or transaction is opened.
        var type = RowType(batch.Family);
        await using var connection = await OpenAsync(ct);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);
        // The empty $id and $json are placeholders, overwritten for each row. All rows of the
        // batch share one synced_utc.
        var upsert = Command(connection, """
            INSERT INTO projection_row (connection_id, family, id, json, synced_utc) VALUES ($c, $f, $id, $json, $at)
            ON CONFLICT (connection_id, family, id) DO UPDATE SET json = excluded.json, synced_utc = excluded.synced_utc
            """, ("$c", connectionId), ("$f", batch.Family), ("$id", ""), ("$json", ""), ("$at", Stamp(syncUtc)));
        upsert.Transaction = transaction;
        foreach (var row in batch.Rows)
        {
            var json = JsonSerializer.SerializeToElement(row, type, GatewayJson.Options);
            // The id comes from the serialized "id" property; a row type without it throws
            // KeyNotFoundException. A repeated id within the batch leaves the later row.
            upsert.Parameters["$id"].Value = json.GetProperty("id").GetString();
            upsert.Parameters["$json"].Value = json.GetRawText();
            await upsert.ExecuteNonQueryAsync(ct);
        }

        // The cursor moves in the same transaction as the rows. A failure before commit rolls both
        // back, so the next sync resumes from the old cursor. An empty batch still moves the
        // cursor and records the sync.
        var state = Command(connection, """
            INSERT INTO sync_state (connection_id, family, cursor, last_sync_utc) VALUES ($c, $f, $cursor, $at)
            ON CONFLICT (connection_id, family) DO UPDATE SET cursor = excluded.cursor, last_sync_utc = excluded.last_sync_utc, last_error = NULL
            """, ("$c", connectionId), ("$f", batch.Family), ("$cursor", batch.NextCursor.Value), ("$at", Stamp(syncUtc)));
        state.Transaction = transaction;
        await state.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
    }

    /// <summary>Records a failed sync of one family; its cursor and last good sync stay.</summary>
    public async Task RecordSyncErrorAsync(string connectionId, string family, string error, DateTime failedUtc, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        // A first-ever failure inserts a row with NULL cursor and last_sync_utc; an existing row
        // keeps both.
        await Command(connection, """
            INSERT INTO sync_state (connection_id, family, last_failed_utc, last_error) VALUES ($c, $f, $at, $error)
            ON CONFLICT (connection_id, family) DO UPDATE SET last_failed_utc = excluded.last_failed_utc, last_error = excluded.last_error
            """, ("$c", connectionId), ("$f", family), ("$at", Stamp(failedUtc)), ("$error", error)).ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// A connection's health from its families' sync states: none before its first sync or while a
    /// family has an error, otherwise "Healthy". The status call and the heartbeat both report it.
    /// </summary>
    public static string? Health(IReadOnlyList<SyncStateRow> states) =>
        states.Count == 0 || states.Any(s => s.LastError is not null) ? null : "Healthy";

    /// <summary>
    /// Rows are ordered by family name, from the query below.
    /// </summary>
    public async Task<IReadOnlyList<SyncStateRow>> GetSyncStatesAsync(string connectionId, CancellationToken ct) =>
        [.. (await GetSyncStatusAsync(connectionId, ct)).Select(s => new SyncStateRow(s.Family, s.LastSyncUtc, s.LastError))];

    public async Task<IReadOnlyList<FamilySyncStatus>> GetSyncStatusAsync(string connectionId, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await using var reader = await Command(connection,
            "SELECT family, last_sync_utc, last_failed_utc, last_error FROM sync_state WHERE connection_id = $c ORDER BY family",
            ("$c", connectionId)).ExecuteReaderAsync(ct);
        var rows = new List<FamilySyncStatus>();
        while (await reader.ReadAsync(ct))
        {
            rows.Add(new FamilySyncStatus(reader.GetString(0), ReadStamp(reader, 1), ReadStamp(reader, 2),
                reader.IsDBNull(3) ? null : reader.GetString(3)));
        }
        return rows;
    }

    /// <summary>Removes the connection's rows, cursors and sync status.</summary>
    public async Task DeleteConnectionAsync(string connectionId, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        // Both statements run in one command; the config snapshot is not touched.
        await Command(connection, "DELETE FROM projection_row WHERE connection_id = $c; DELETE FROM sync_state WHERE connection_id = $c",
            ("$c", connectionId)).ExecuteNonQueryAsync(ct);
    }

    // ---- the family readers SqliteProjectionReader calls ----

    public Task<IReadOnlyList<StockItemProjection>> GetStockItemsAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<StockItemProjection>(connectionId, ProjectionFamilies.StockItems, ct);

    public Task<IReadOnlyList<StockMovementProjection>> GetStockMovementsAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<StockMovementProjection>(connectionId, ProjectionFamilies.StockMovements, ct);

    public Task<IReadOnlyList<LotProjection>> GetLotsAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<LotProjection>(connectionId, ProjectionFamilies.Lots, ct);

    public Task<IReadOnlyList<PartyProjection>> GetPartiesAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<PartyProjection>(connectionId, ProjectionFamilies.Parties, ct);

    public Task<IReadOnlyList<ActivityProjection>> GetActivitiesAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<ActivityProjection>(connectionId, ProjectionFamilies.PartyActivities, ct);

    public Task<IReadOnlyList<ProductProjection>> GetProductsAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<ProductProjection>(connectionId, ProjectionFamilies.Products, ct);

    public Task<IReadOnlyList<PriceProjection>> GetPricesAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<PriceProjection>(connectionId, ProjectionFamilies.ProductPrices, ct);

    // Direction is matched as the live readers match it: ordinal equality.
    public async Task<IReadOnlyList<DocumentProjection>> GetDocumentsAsync(string connectionId, string direction, CancellationToken ct) =>
        [.. (await ReadAsync<DocumentProjection>(connectionId, ProjectionFamilies.Documents, ct)).Where(d => d.Direction == direction)];

    public async Task<IReadOnlyList<DocumentLineProjection>> GetDocumentLinesAsync(string connectionId, string direction, CancellationToken ct) =>
        [.. (await ReadAsync<DocumentLineProjection>(connectionId, ProjectionFamilies.DocumentLines, ct)).Where(l => l.Direction == direction)];

    public async Task<IReadOnlyList<AllocationProjection>> GetAllocationsAsync(string connectionId, string direction, CancellationToken ct) =>
        [.. (await ReadAsync<AllocationProjection>(connectionId, ProjectionFamilies.DocumentAllocations, ct)).Where(a => a.Direction == direction)];

    public Task<IReadOnlyList<SalesOrderProjection>> GetSalesOrdersAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<SalesOrderProjection>(connectionId, ProjectionFamilies.SalesOrders, ct);

    public Task<IReadOnlyList<SalesOrderLineProjection>> GetSalesOrderLinesAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<SalesOrderLineProjection>(connectionId, ProjectionFamilies.SalesOrderLines, ct);

    public Task<IReadOnlyList<QuoteProjection>> GetQuotesAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<QuoteProjection>(connectionId, ProjectionFamilies.SalesQuotes, ct);

    public Task<IReadOnlyList<PurchaseOrderProjection>> GetPurchaseOrdersAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<PurchaseOrderProjection>(connectionId, ProjectionFamilies.PurchaseOrders, ct);

    public Task<IReadOnlyList<PurchaseOrderLineProjection>> GetPurchaseOrderLinesAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<PurchaseOrderLineProjection>(connectionId, ProjectionFamilies.PurchaseOrderLines, ct);

    public Task<IReadOnlyList<GoodsReceiptProjection>> GetGoodsReceiptsAsync(string connectionId, CancellationToken ct) =>
        ReadAsync<GoodsReceiptProjection>(connectionId, ProjectionFamilies.GoodsReceipts, ct);

    private async Task<IReadOnlyList<T>> ReadAsync<T>(string connectionId, string family, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        await using var reader = await Command(connection,
            "SELECT json FROM projection_row WHERE connection_id = $c AND family = $f ORDER BY rowid",
            ("$c", connectionId), ("$f", family)).ExecuteReaderAsync(ct);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct))
        {
            rows.Add(JsonSerializer.Deserialize<T>(reader.GetString(0), GatewayJson.Options)!);
        }
        return rows;
    }

    /// <summary>The row type each family is stored as.</summary>
    private static Type RowType(string family) => family switch
    {
        ProjectionFamilies.StockItems => typeof(StockItemProjection),
        ProjectionFamilies.StockMovements => typeof(StockMovementProjection),
        ProjectionFamilies.Lots => typeof(LotProjection),
        ProjectionFamilies.Parties => typeof(PartyProjection),
        ProjectionFamilies.PartyActivities => typeof(ActivityProjection),
        ProjectionFamilies.Products => typeof(ProductProjection),
        ProjectionFamilies.ProductPrices => typeof(PriceProjection),
        ProjectionFamilies.Documents => typeof(DocumentProjection),
        ProjectionFamilies.DocumentLines => typeof(DocumentLineProjection),
        ProjectionFamilies.DocumentAllocations => typeof(AllocationProjection),
        ProjectionFamilies.SalesOrders => typeof(SalesOrderProjection),
        ProjectionFamilies.SalesOrderLines => typeof(SalesOrderLineProjection),
        ProjectionFamilies.SalesQuotes => typeof(QuoteProjection),
        ProjectionFamilies.PurchaseOrders => typeof(PurchaseOrderProjection),
        ProjectionFamilies.PurchaseOrderLines => typeof(PurchaseOrderLineProjection),
        ProjectionFamilies.GoodsReceipts => typeof(GoodsReceiptProjection),
        _ => throw new ArgumentException($"Unknown projection family '{family}'.", nameof(family)),
    };

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        if (!_initialized)
        {
            // SQLite does not create missing directories, so this runs before the first open.
            Directory.CreateDirectory(_dataDirectory);
        }
        // Each call opens its own connection; callers dispose it.
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);
        if (!_initialized)
        {
            await Command(connection, Schema).ExecuteNonQueryAsync(ct);
            _initialized = true;
        }
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Null becomes DBNull so the column gets SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    /// <summary>
    /// A DateTime of Unspecified kind is taken as local by ToUniversalTime. The "O" format in UTC
    /// ends in "Z" and has fixed width, so stored stamps sort as times.
    /// </summary>
    private static string Stamp(DateTime utc) => utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind reads the "Z" back as DateTimeKind.Utc.
    /// </summary>
    private static DateTime? ReadStamp(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null
            : DateTime.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
