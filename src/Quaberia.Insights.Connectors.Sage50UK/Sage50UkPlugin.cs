/*
 * Answers gateway queries for Sage 50 UK connections. ExecuteAsync loads the connection's config
 * and gets its cached company data source. It then sends the query, by the tool group of its query
 * id, to a handler that reads either the connection's projection or the data source live, and adds
 * Sage-specific coverage warnings to the result. DataHealthAsync combines the company profile with
 * each projection family's sync status. CreateFetcher builds one composite projection fetcher from
 * whichever data interfaces the source implements. All of these share the source cache in
 * _sources, which _gate guards and which keeps at most one source per connection id.
 */
using System.Text.Json;
using Quaberia.Insights.Connectors.Sage50UK.DataSource;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Platform;

namespace Quaberia.Insights.Connectors.Sage50UK;

/// <summary>
/// The Sage 50 UK connector plugin. It answers queries either live from the company data or from the projection
/// of the connection. The injectable data-source factory and the clock let the host build it from config and let
/// tests run without a live Sage install.
/// </summary>
public sealed class Sage50UkPlugin : IGatewayConnectorPlugin
{
  /// <summary>
  /// Used both as the manifest's connector type and, with Name, as its display name.
  /// </summary>
  public const string Type = "sage50uk";
  public const string Name = "Sage 50 UK";

  /// <summary>
  /// Called only from GetDataSource when the cache has no entry. An exception it throws leaves the
  /// cache unchanged and reaches the caller, except in CreateFetcher, which turns it into a null
  /// fetcher.
  /// </summary>
  private readonly Func<ConnectionConfig, ICompanyDataSource> _dataSourceFactory;
  private readonly TimeProvider _clock;
  private readonly IConnectionStore _connections;
  private readonly IProjectionStore? _projections;

  /// <summary>
  /// The settings JSON in the key may be null, since CheckHealthAsync treats it as optional. A
  /// tuple key holding null still compares equal to another with the same id and a null JSON.
  /// </summary>
  private readonly Dictionary<(string ConnectionId, string SettingsJson), ICompanyDataSource> _sources = new();
  private readonly Lock _gate = new();

  /// <param name="dataSourceFactory">
  /// Builds a company data source from a connection's settings; defaults to the ODBC Sage 50 adapter used in
  /// production. It throws <see cref="PluginQueryException"/> (<c>company_not_configured</c>) for a connection
  /// whose settings are incomplete, so calls against it fail cleanly.
  /// </param>
  public Sage50UkPlugin(TimeProvider clock, IConnectionStore connections,
    IProjectionStore? projections = null, Func<ConnectionConfig, ICompanyDataSource>? dataSourceFactory = null)
  {
    _clock = clock;
    _connections = connections;
    _projections = projections;
    // Sage50Settings.FromJson returns null for incomplete settings, so the default factory throws
    // company_not_configured before any ODBC source exists.
    _dataSourceFactory = dataSourceFactory ?? (connection =>
      {
        var settings = Sage50Settings.FromJson(connection.SettingsJson)
          ?? throw new PluginQueryException("company_not_configured",
            "Sage 50 settings are not configured for this connection. Configure them via the gateway tray.");
        return new OdbcSage50DataSource(settings);
      });
  }

  /// <summary>
  /// Every instance reports the same static Definition.
  /// </summary>
  public ConnectorManifest Manifest => Definition;

  /// <summary>Company settings live on the connection, not at install time. Every supported tool except variants
  /// and lots is offered, plus the data-health check; every projection family except lots is synced.</summary>
  public static ConnectorManifest Definition { get; } = new(
    ConnectorType: Type,
    DisplayName: Name,
    ConnectorVersion: "1.0.0",
    ToolGroups: [
      "inventory", "parties", "catalog",
      "receivables", "payables", "sales_orders",
      "procurement",
    ],
    SupportedQueries: [
      .. ToolCatalogue.SupportedQueries.Where(q => q != "catalog_list_variants" && q != "inventory_list_lots"),
      "platform_get_data_health",
    ],
    ProjectionFamilies: [.. ProjectionFamilies.All.Where(f => f != ProjectionFamilies.Lots)])
  {
    Restrictions = [
      .. QueryArgs.WarehouseRestrictions("Sage 50", new[] { "inventory", "procurement" }),
      new Restriction(["sales_orders"], NoChannel),
      new Restriction(["sales_orders"], NoChannelOrWarehouse,
        ["channel", "warehouse"]),
    ],
  };

  /// <summary>
  /// These messages are shared by the manifest restrictions and the runtime rejection in
  /// RejectChannelAndWarehouse, so both report identical wording.
  /// </summary>
  private const string NoChannel = "Sage 50 sales orders have no channel; remove the channel filter.";
  private const string NoChannelOrWarehouse = "Sage 50 sales orders have no channel or warehouse; remove them from group_by.";
  /// <summary>
  /// A family counts as stale once its last sync is older than three sync intervals; with a
  /// 10-minute interval the limit is 30 minutes.
  /// </summary>
  private const int StaleAfterMissedCycles = 3;

  public async Task<PluginQueryResult> ExecuteAsync(PluginQueryRequest request, CancellationToken cancellationToken)
  {
    // An unknown connection fails with connection_not_found. A connection with incomplete settings
    // then fails in GetDataSource with company_not_configured, before the query id is checked at
    // all.
    var config = await RequireConnectionAsync(request.ConnectionId, cancellationToken);
    var source = GetDataSource(config);

    // Data health is answered before the base currency is read, so it reports a missing currency
    // as a structured issue instead of a trailing warning.
    if (request.QueryId == "platform_get_data_health")
    {
      return await DataHealthAsync(config, source, cancellationToken);
    }

    // The base currency is always read live from the source, even when the rows come from the
    // projection.
    var baseCurrency = await source.GetBaseCurrencyAsync(cancellationToken);
    // Requests with a plan read the connection projection; plan-less requests keep the live read.
    var useProjection = request.Plan != default(ExecutionPlan) && _projections != null;
    // Filled only by the documents handler, which receives it as its warnings list. Its entries
    // are placed before the fixed coverage warnings.
    var liveWarnings = new List<string>();
    // For an unknown query id, Find yields null, so the switch falls to the discard arm and throws
    // query_not_supported. Inventory and procurement reject a warehouse argument, and sales orders
    // reject channel and warehouse, before any handler runs.
    var result = ToolCatalogue.Find(request.QueryId)?.ToolGroup switch
    {
      "inventory"
        => await InventoryQueryHandler.ResultAsync(
             request.QueryId, config.ConnectionId, QueryArgs.RejectWarehouse(request.Arguments, "Sage 50"),
             useProjection ? _projections!.GetReader(config.ConnectionId) : new LiveInventoryProjectionReader(RequireInventory(source)),
             baseCurrency, cancellationToken),
      "parties"
        => new PluginQueryResult(await PartiesQueryHandler.ExecuteAsync(request.QueryId, config.ConnectionId,
             request.Arguments,
             useProjection
               ? _projections!.GetReader(config.ConnectionId)
               : new LivePartiesProjectionReader(RequireParties(source)), cancellationToken), baseCurrency, []),
      "catalog"
        => new PluginQueryResult(await CatalogQueryHandler.ExecuteAsync(request.QueryId, config.ConnectionId,
             request.Arguments,
             useProjection
               ? _projections!.GetReader(config.ConnectionId)
               : new LiveCatalogProjectionReader(RequireCatalog(source)), cancellationToken), baseCurrency,
             request.QueryId == "catalog_list_prices" ? [PriceListCoverageWarning] : []),
      "receivables" or "payables"
        => new PluginQueryResult(
             await DocumentsQueryHandler.ExecuteAsync(request.QueryId, DocumentsQueryHandler.DirectionOf(ToolCatalogue.Find(request.QueryId)!.ToolGroup),
               config.ConnectionId, request.Arguments,
               useProjection
                 ? _projections!.GetReader(config.ConnectionId)
                 : new LiveDocumentsProjectionReader(RequireDocuments(source)), cancellationToken,
               warnings: liveWarnings), baseCurrency,
             [
               .. liveWarnings,
               .. request.QueryId switch
               {
                 "receivables_get_aged_balances" or "receivables_list_open_invoices" => new[] { AgedCoverageWarning },
                 "payables_get_aged_balances" or "payables_list_open_invoices" => new[] { PayablesCoverageWarning },
                 "payables_list_invoice_lines" => new[] { PayablesLinesWarning },
                 _ => Array.Empty<string>(),
               },
             ]),
      "sales_orders"
        => new PluginQueryResult(await SalesOrdersQueryHandler.ExecuteAsync(request.QueryId, config.ConnectionId,
             RejectChannelAndWarehouse(request.Arguments),
             useProjection
               ? _projections!.GetReader(config.ConnectionId)
               : new LiveSalesOrdersProjectionReader(RequireSalesOrders(source)), cancellationToken), baseCurrency, []),
      "procurement"
        => await ProcurementQueryHandler.ResultAsync(request.QueryId, config.ConnectionId,
             QueryArgs.RejectWarehouse(request.Arguments, "Sage 50"),
             useProjection
               ? _projections!.GetReader(config.ConnectionId)
               : new LiveProcurementProjectionReader(RequireProcurement(source)), baseCurrency, cancellationToken),
      _ => throw new PluginQueryException("query_not_supported", $"Query '{request.QueryId}' is not supported by this connector."),
    };

    // The stock-history warning goes after any group-specific warnings; the with expression
    // produces a new result rather than editing the handler's one.
    if (HistoryTools.Contains(request.QueryId))
    {
      result = result with { Warnings = [.. result.Warnings, StockHistoryWarning] };
    }

    // Added last, so a history query with no base currency ends with the stock-history warning
    // followed by this one.
    if (baseCurrency == null)
    {
      result = result with
      {
        Warnings = [.. result.Warnings, "Base currency could not be read from Sage 50; amounts are in the company home currency."],
      };
    }

    return result;
  }

  /// <summary>Rejects a channel filter and a channel or warehouse in group_by, which Sage 50 sales orders do not
  /// have.</summary>
  private static JsonElement RejectChannelAndWarehouse(JsonElement args)
  {
    // A channel filter fails as unsupported_filter, while channel or warehouse in group_by fails
    // as unsupported_field. Valid arguments are returned unchanged.
    if (QueryArgs.OptionalString(args, "channel") is not null)
    {
      throw new PluginQueryException("unsupported_filter", NoChannel);
    }

    var groupBy = QueryArgs.OptionalStringArray(args, "group_by");
    if (groupBy.Contains("channel") || groupBy.Contains("warehouse"))
    {
      throw new PluginQueryException("unsupported_field", NoChannelOrWarehouse);
    }

    return args;
  }

  private async Task<PluginQueryResult> DataHealthAsync(
    ConnectionConfig config, ICompanyDataSource source, CancellationToken ct)
  {
    // The profile's base currency drives both the base_currency_missing issue and the currency of
    // the returned report.
    var profileRecord = await source.GetCompanyProfileAsync(ct);
    var issues = new List<Warning>();
    if (profileRecord.Profile.BaseCurrency == null)
    {
      issues.Add(new Warning("base_currency_missing",
        "Base currency could not be read from Sage 50; amounts are in the company home currency."));
    }

    if (_projections is not null)
    {
      // now is taken once, so every family is measured against the same instant.
      var now = _clock.GetUtcNow().UtcDateTime;
      var staleAfter = _projections.SyncInterval(config.ConnectionId) * StaleAfterMissedCycles;
      var statuses = await _projections.GetSyncStatusAsync(config.ConnectionId, ct);
      foreach (var status in statuses)
      {
        // A failure is reported when there has been no successful sync, or when it came after the
        // last success. For example, a sync at 10:00 followed by a failure at 10:15 gives
        // sync_failed, while a failure at 09:00 followed by a sync at 10:00 goes on to the
        // staleness check. The continue stops a failed family from also being reported as stale.
        if (status.LastFailedUtc is { } failed &&
            (status.LastSyncUtc is not { } synced || failed > synced))
        {
          issues.Add(new Warning("sync_failed",
            $"The last {status.Family} sync failed at {failed:O} ({status.LastError ?? "unknown error"}).", status.Family));
          continue;
        }

        // With a 10-minute interval, a family last synced 40 minutes ago exceeds 30 minutes and is
        // flagged. A family with no sync and no failure recorded yields no issue.
        if (status.LastSyncUtc is { } last && now - last > staleAfter)
        {
          issues.Add(new Warning("projection_stale", $"{status.Family} was last synced at {last:O}.", status.Family));
        }
      }
    }

    // Without an earliest transaction date, the history text is null rather than empty.
    var history = profileRecord.EarliestTransactionDate is { } earliest
      ? $"Transactions from {earliest:yyyy-MM-dd}."
      : null;

    return new PluginQueryResult(
      new ConnectorHealthReport(
        profileRecord.EarliestTransactionDate,
        history,
        issues,
        profileRecord.Profile),
      profileRecord.Profile.BaseCurrency,
      []);
  }

  /// <summary>
  /// Unlike ExecuteAsync, this reports a missing connection or missing settings as an unhealthy
  /// result instead of throwing. It tests the stored settings directly and does not touch the
  /// source cache.
  /// </summary>
  public async Task<ConnectionHealth> CheckHealthAsync(string connectionId, CancellationToken cancellationToken)
  {
    var config = await _connections.GetAsync(connectionId, cancellationToken);
    if (config == null)
    {
      return new ConnectionHealth(false, $"Unknown connection '{connectionId}'.");
    }

    if (config.SettingsJson == null)
    {
      return new ConnectionHealth(false, "Sage 50 settings are not configured for this connection.");
    }

    return await TestSettingsAsync(config.SettingsJson, cancellationToken);
  }

  /// <summary>
  /// Incomplete settings are reported without any connection attempt. Otherwise the discovery test
  /// gets 15 seconds, and the company name is appended to its message when one is returned.
  /// </summary>
  public async Task<ConnectionHealth> TestSettingsAsync(string settingsJson, CancellationToken ct)
  {
    var settings = Sage50Settings.FromJson(settingsJson);
    if (settings == null)
    {
      return new ConnectionHealth(false, "Sage 50 settings are incomplete — version, data path, username and password are required.");
    }

    var test = await Sage50Discovery.TestConnectionAsync(
      settings, TimeSpan.FromSeconds(15), ct);
    return new ConnectionHealth(test.Success,
      test.CompanyName == null ? test.Message : $"{test.Message} Company: {test.CompanyName}.");
  }

  /// <summary>
  /// Inventory is the one required family: RequireInventory throws for a source without it, and
  /// that exception, like a failing factory, is caught and turned into null. The other families are
  /// added only when the source implements their interface, and lots never are, matching the
  /// manifest.
  /// </summary>
  public IProjectionFetcher? CreateFetcher(ConnectionConfig connection)
  {
    try
    {
      var dataSource = GetDataSource(connection);
      var fetchers = new List<(IReadOnlyList<string> Tables, IProjectionFetcher Fetcher)>
      {
        (ProjectionFamilies.Inventory, new InventoryProjectionFetcher(RequireInventory(dataSource), _clock)),
      };
      if (dataSource is IPartiesDataSource parties)
      {
        fetchers.Add((ProjectionFamilies.PartiesGroup, new PartiesProjectionFetcher(parties, _clock)));
      }

      if (dataSource is ICatalogDataSource catalog)
      {
        fetchers.Add((ProjectionFamilies.CatalogGroup, new CatalogProjectionFetcher(catalog, _clock)));
      }

      if (dataSource is IDocumentsDataSource documents)
      {
        fetchers.Add((ProjectionFamilies.DocumentsGroup, new DocumentsProjectionFetcher(documents, _clock)));
      }

      if (dataSource is ISalesOrdersDataSource salesOrders)
      {
        fetchers.Add((ProjectionFamilies.SalesOrdersGroup, new SalesOrdersProjectionFetcher(salesOrders, _clock)));
      }

      if (dataSource is IProcurementDataSource procurement)
      {
        fetchers.Add((ProjectionFamilies.ProcurementGroup, new ProcurementProjectionFetcher(procurement, _clock)));
      }

      return new CompositeProjectionFetcher(fetchers.ToArray());
    }
    catch (PluginQueryException)
    {
      return null;
    }
  }

  /// <summary>
  /// Each Require helper casts the source to one capability interface and throws
  /// query_not_supported when the source does not implement it. This lets a data source offer only
  /// some families.
  /// </summary>
  private static IInventoryDataSource RequireInventory(ICompanyDataSource source)
    => source as IInventoryDataSource
      ?? throw new PluginQueryException("query_not_supported", "This connector's data source does not provide inventory data.");

  private static IPartiesDataSource RequireParties(ICompanyDataSource source)
    => source as IPartiesDataSource
      ?? throw new PluginQueryException("query_not_supported", "This connector's data source does not provide parties data.");

  private static IDocumentsDataSource RequireDocuments(ICompanyDataSource source)
    => source as IDocumentsDataSource
      ?? throw new PluginQueryException("query_not_supported", "This connector's data source does not provide document data.");

  private static ISalesOrdersDataSource RequireSalesOrders(ICompanyDataSource source)
    => source as ISalesOrdersDataSource
      ?? throw new PluginQueryException("query_not_supported", "This connector's data source does not provide sales order data.");

  private static IProcurementDataSource RequireProcurement(ICompanyDataSource source)
    => source as IProcurementDataSource
      ?? throw new PluginQueryException("query_not_supported", "This connector's data source does not provide purchase order data.");

  private static ICatalogDataSource RequireCatalog(ICompanyDataSource source)
    => source as ICatalogDataSource
      ?? throw new PluginQueryException("query_not_supported", "This connector's data source does not provide catalog data.");

  /// <summary>
  /// Returns the cached data source for this connection configuration, creating it on first use. Keyed on the
  /// connection id and its settings JSON so a settings change yields a fresh source bound to the new config.
  /// </summary>
  public ICompanyDataSource GetDataSource(ConnectionConfig connection)
  {
    // The factory runs inside the lock, so concurrent first calls for the same key create one
    // source; a slow factory also delays lookups for every other connection.
    lock (_gate)
    {
      var key = (connection.ConnectionId, connection.SettingsJson);
      if (!_sources.TryGetValue(key, out var source))
      {
        // Earlier entries for this connection id are removed only after the factory succeeds. If
        // it throws, the source for the previous settings stays cached.
        source = _dataSourceFactory(connection);
        // The new settings replace the connection's earlier source.
        foreach (var stale in _sources.Keys.Where(k => k.ConnectionId == connection.ConnectionId).ToList())
        {
          _sources.Remove(stale);
        }
        _sources[key] = source;
      }

      return source;
    }
  }

  /// <summary>
  /// Shared by ExecuteAsync; CheckHealthAsync does its own lookup because it reports a missing
  /// connection instead of throwing.
  /// </summary>
  private async Task<ConnectionConfig> RequireConnectionAsync(string connectionId, CancellationToken ct)
  {
    return await _connections.GetAsync(connectionId, ct)
      ?? throw new PluginQueryException("connection_not_found",
        $"Connection '{connectionId}' is not configured for the Sage 50 UK connector.");
  }

  /// <summary>Added to aged balances and open invoices of receivables: only invoicing-module documents count.</summary>
  private const string AgedCoverageWarning =
    "Sage 50: only invoicing-module documents (Invoicing / Credit Notes) are included. Batch-entered invoices and credits, and payments on account, have no invoice record and are not counted, so totals can differ from Sage's Aged Debtors report.";

  /// <summary>Sage 50 says once that price lists carry fixed prices only.</summary>
  private const string PriceListCoverageWarning =
    "Sage 50: calculated price-list entries, customer special prices and quantity breaks are not included; only base prices and fixed list prices.";

  /// <summary>
  /// Added to payables_get_aged_balances and payables_list_open_invoices results.
  /// </summary>
  private const string PayablesCoverageWarning =
    "Sage 50: payments on account (PA) are not counted as unallocated credit, so totals can differ from Sage's Aged Creditors report.";

  /// <summary>
  /// Added only to payables_list_invoice_lines results.
  /// </summary>
  private const string PayablesLinesWarning =
    "Sage 50: purchase invoice lines are ledger splits with no product or quantity (one unit at the split net).";


  /// <summary>
  /// Matched by exact query id in ExecuteAsync, whichever tool group handled the query.
  /// </summary>
  private static readonly string[] HistoryTools =
  {
    "inventory_list_stock_movements",
    "inventory_get_valuation",
    "inventory_get_stock_ageing",
  };

  /// <summary>
  /// Appended after any group-specific warnings for each query listed in HistoryTools.
  /// </summary>
  private const string StockHistoryWarning =
    "Sage 50: stock transaction history (STOCK_TRAN) does not always sum to the quantity in stock, for example after negative stock or purged transactions; quantities and values are Sage's own and are not reconciled.";
}
