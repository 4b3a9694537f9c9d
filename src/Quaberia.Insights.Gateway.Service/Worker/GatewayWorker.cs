/*
 * Runs the gateway as a hosted background service. Startup happens in a fixed order: initialise
 * the projection store, wait for enrolment, apply the persisted config, subscribe to config
 * announcements, start the transport, fetch the latest config, then start the heartbeat loop.
 * After that it reads requests from the transport channel and handles each one on its own task. A
 * request is answered from a ten-minute replay cache, or checked against enrolment, connection,
 * deadline, query support and policy before running through the plugin under a global pending cap
 * and a per-connection semaphore. Concurrent tasks share `_completed`, `_connectionGates`,
 * `_pending` and `scheduler.Paused`.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Config;
using Quaberia.Insights.Gateway.Service.Enrolment;
using Quaberia.Insights.Gateway.Service.Logging;
using Quaberia.Insights.Gateway.Service.Planner;
using Quaberia.Insights.Gateway.Service.Projections;
using Quaberia.Insights.Gateway.Service.Transport;

namespace Quaberia.Insights.Gateway.Service.Worker;

/// <summary>
/// Hosted service: heartbeat, request execution, result delivery, replay protection.
/// Sync scheduling and publication live in <see cref="SyncScheduler"/> so an in-flight
/// connector extract can never delay a heartbeat (appendix T.9).
/// </summary>
public sealed class GatewayWorker(
    DeviceIdentityStore identity,
    IDesktopTransport transport,
    IConfigSource configSource,
    GatewayState state,
    ProjectionStore store,
    PluginRegistry plugins,
    SyncScheduler scheduler,
    LogShipper logShipper,
    TimeProvider clock,
    ILogger<GatewayWorker> logger) : BackgroundService
{
    /// <summary>
    /// The heartbeat loop is a do-while, so the first heartbeat goes out immediately and the rest
    /// follow on this period.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Expired entries are removed only inside StoreCompleted. An entry past this age stays
    /// readable in ProcessAsync until the next response is stored.
    /// </summary>
    private static readonly TimeSpan DedupTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// How often enrolment is re-read while the service waits to be enrolled.
    /// </summary>
    private static readonly TimeSpan EnrolmentPollInterval = TimeSpan.FromSeconds(2);

    // requestId → completed response, for retry dedup (§12.5). 10-minute TTL.
    private readonly ConcurrentDictionary<string, (GatewayResponseEnvelope Response, DateTimeOffset CompletedAt)> _completed = new();
    /// <summary>
    /// Each connection id gets one semaphore, sized from MaxConcurrentPerConnection in the policies
    /// current when its first request arrives. An existing gate keeps its size after later config
    /// changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _connectionGates = new();
    /// <summary>
    /// Counts requests admitted past the back-pressure check. It is changed only with Interlocked
    /// because ProcessAsync tasks run concurrently on the thread pool.
    /// </summary>
    private int _pending;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Must come first, because the snapshot load below and every later GetSyncStatesAsync call
        // read from the store.
        await store.InitializeAsync(stoppingToken);

        // Start-order contract (appendix A): if not enrolled, wait until the desktop app
        // completes enrolment via the named pipe.
        if (identity.LoadEnrolment() is null)
        {
            logger.LogInformation("Gateway is not enrolled yet; waiting for enrolment via the desktop app.");
            // Cancelling stoppingToken makes Task.Delay throw, which ends ExecuteAsync without
            // ever starting the transport.
            while (identity.LoadEnrolment() is null)
            {
                await Task.Delay(EnrolmentPollInterval, stoppingToken);
            }
        }

        // Applying the persisted snapshot before the transport starts means connections exist even
        // if the fetch further down fails.
        var persisted = await store.LoadConfigSnapshotAsync(stoppingToken);
        if (persisted is not null)
        {
            await state.ApplyAsync(persisted, stoppingToken);
            ApplyShipLevel(persisted.Policies.LogShipLevel);
        }

        // The handler is attached before StartAsync so an announcement arriving right after start
        // is not missed. Its task is discarded, which is acceptable only because
        // RefreshConfigAsync catches its own exceptions.
        transport.ConfigChanged += version => _ = RefreshConfigAsync(version, stoppingToken);

        await transport.StartAsync(stoppingToken);
        // A null version bypasses the announced-version shortcut and always fetches.
        await RefreshConfigAsync(null, stoppingToken);

        // Fire-and-forget: heartbeats run alongside the request loop below and never wait on a
        // request.
        _ = HeartbeatLoopAsync(stoppingToken);

        // The loop ends when the channel completes or stoppingToken is cancelled.
        await foreach (var request in transport.Requests.ReadAllAsync(stoppingToken))
        {
            // CancellationToken.None makes sure the task is always scheduled. Because each request
            // runs on its own task, a slow query never holds up reading the next one.
            _ = Task.Run(() => ProcessAsync(request, stoppingToken), CancellationToken.None);
        }
    }

    /// <summary>
    /// Compares versions in two steps. For example, with snapshot 7 applied: an announcement of 7
    /// returns without fetching; an announcement of 8 fetches; and if the fetch still reports 7,
    /// nothing is saved or applied.
    /// </summary>
    private async Task RefreshConfigAsync(int? announcedVersion, CancellationToken ct)
    {
        try
        {
            if (announcedVersion.HasValue && announcedVersion == state.Snapshot?.Version)
            {
                return;
            }
            var fetched = await configSource.FetchAsync(ct);
            if (fetched is null || fetched.Snapshot.Version == state.Snapshot?.Version)
            {
                return;
            }

            // The raw JSON is saved before the snapshot is applied, so a restart reloads it
            // through LoadConfigSnapshotAsync in ExecuteAsync.
            await store.SaveConfigSnapshotAsync(fetched.Snapshot.Version, fetched.RawJson, clock.GetUtcNow().UtcDateTime, ct);
            await state.ApplyAsync(fetched.Snapshot, ct);
            ApplyShipLevel(fetched.Snapshot.Policies.LogShipLevel);
            logger.LogInformation("Applied config snapshot version {Version} with {ConnectionCount} connections.", fetched.Snapshot.Version, fetched.Snapshot.Connections.Count);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, so the discarded task from the
            // ConfigChanged handler never faults.
            logger.LogWarning(ex, "Config refresh failed; keeping the current snapshot.");
        }
    }

    /// <summary>
    /// Sends one heartbeat per tick until cancellation, carrying on after failures instead of
    /// stopping the loop.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(HeartbeatInterval);
            // Only the first failure in a run of consecutive failures is logged; the next
            // successful send resets the flag, so the next failure is logged again.
            bool failing = false;
            do
            {
                try
                {
                    // The transport's reply tells whether the account is paused. scheduler.Paused
                    // is written only when that value changes, so each transition is logged once.
                    var paused = await transport.SendHeartbeatAsync(await BuildHeartbeatAsync(ct), ct);
                    failing = false;
                    if (paused != scheduler.Paused)
                    {
                        scheduler.Paused = paused;
                        logger.LogWarning(paused
                            ? "The Quaberia Insights account is disabled; sync is paused until it is re-enabled."
                            : "The Quaberia Insights account is enabled again; sync resumed.");
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation during a send returns here; cancellation while waiting for the
                    // next tick is caught by the outer handler.
                    return;
                }
                catch (Exception ex)
                {
                    // A closed connection or a torn-down named pipe must be retried, not
                    // silently retired for the process lifetime.
                    if (!failing)
                    {
                        logger.LogWarning(ex, "Heartbeat not sent ({ExceptionType}).", ex.GetType().Name);
                        failing = true;
                    }
                }
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    private async Task<GatewayHeartbeat> BuildHeartbeatAsync(CancellationToken ct)
    {
        // Losing enrolment makes this throw. The loop's generic catch then treats it as a failed
        // heartbeat.
        var enrolment = identity.LoadEnrolment() ?? throw new InvalidOperationException("Gateway is not enrolled.");
        var manifests = plugins.All.Select(p => new PluginManifestInfo(p.Manifest.ConnectorType, p.Manifest.ConnectorVersion, p.Manifest.ToolGroups, p.Manifest.SupportedQueries)).ToList();
        var connections = new List<ConnectionStatusInfo>();
        foreach (var active in state.Connections)
        {
            // One store read per active connection, made on every heartbeat.
            var syncStates = await store.GetSyncStatesAsync(active.Config.ConnectionId, ct);
            // Every listed connection reports "connected". The last-sync time is the newest across
            // its sync rows, or null when none exist, and health comes from ProjectionStore.Health
            // over the same rows.
            connections.Add(new ConnectionStatusInfo(
                active.Config.ConnectionId,
                "connected",
                syncStates.Count == 0 ? null : syncStates.Max(s => s.LastSyncUtc),
                ProjectionStore.Health(syncStates)));
        }

        return new GatewayHeartbeat(enrolment.GatewayId, AppInfo.Version, manifests, connections);
    }

    private async Task ProcessAsync(GatewayRequestEnvelope request, CancellationToken shutdownCt)
    {
        try
        {
            logger.LogInformation("Received request {RequestId} query {QueryId} for connection {ConnectionId}.", request.RequestId, request.QueryId, request.ConnectionId);

            // Replay protection (§12.5): a re-sent request returns the original response.
            if (_completed.TryGetValue(request.RequestId, out var completed))
            {
                // A replayed request gets the stored envelope unchanged and skips every check in
                // ExecuteRequestAsync.
                logger.LogDebug("Request {RequestId} served from dedup cache.", request.RequestId);
                await transport.SendResponseAsync(completed.Response, shutdownCt);
                return;
            }

            var response = await ExecuteRequestAsync(request, shutdownCt);
            // Error envelopes returned by ExecuteRequestAsync are cached too, so a retry with the
            // same RequestId within the TTL receives that same error. Storing before sending lets
            // a retry that races the send find the entry.
            StoreCompleted(request.RequestId, response);
            await transport.SendResponseAsync(response, shutdownCt);
        }
        catch (OperationCanceledException) when (shutdownCt.IsCancellationRequested)
        {
            // Shutting down; the Core's timeout recovers.
        }
        catch (Exception ex)
        {
            // Only shutdown cancellation escapes ExecuteRequestAsync, so reaching here usually
            // means sending the response failed and the caller gets no reply.
            logger.LogWarning(ex, "Failed to process request {RequestId}.", request.RequestId);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: addressing, connection and company, deadline, manifest support,
    /// query policy, then queue capacity. The first failing check decides the error code.
    /// </summary>
    private async Task<GatewayResponseEnvelope> ExecuteRequestAsync(GatewayRequestEnvelope request, CancellationToken shutdownCt)
    {
        // One timestamp serves the deadline check, the cancellation delay, the planner and the
        // stale-age warning, so all of them agree.
        var nowUtc = clock.GetUtcNow().UtcDateTime;
        var enrolment = identity.LoadEnrolment();
        if (enrolment is null
            || !string.Equals(request.GatewayId, enrolment.GatewayId, StringComparison.Ordinal)
            || !string.Equals(request.TenantId, enrolment.TenantId, StringComparison.Ordinal))
        {
            // A missing enrolment and a gateway or tenant mismatch all get the same non-retryable
            // code.
            return Fail(request.RequestId, "connection_not_authorized", "The request is not addressed to this gateway.", retryable: false, level: LogLevel.Warning);
        }

        var active = state.FindConnection(request.ConnectionId);
        if (active is null || !string.Equals(active.Config.CompanyId, request.CompanyId, StringComparison.Ordinal))
        {
            return Fail(request.RequestId, "connection_not_authorized", "The connection or company is not in this gateway's configuration.", retryable: false, level: LogLevel.Warning);
        }

        if (request.DeadlineUtc <= nowUtc)
        {
            // Marked retryable, since resending with a later deadline can succeed.
            return Fail(request.RequestId, "deadline_exceeded", "The request deadline had already passed when it reached the gateway.", retryable: true, level: LogLevel.Warning);
        }

        if (!active.Manifest.SupportedQueries.Contains(request.QueryId))
        {
            return Fail(request.RequestId, "query_not_supported", $"Query '{request.QueryId}' is not supported by connector '{active.Config.ConnectorType}'.", retryable: false, level: LogLevel.Warning);
        }

        var policy = state.FindQueryPolicy(request.QueryId);
        if (policy is null)
        {
            return Fail(request.RequestId, "query_not_supported", $"Query '{request.QueryId}' has no execution policy in the gateway config.", retryable: false, level: LogLevel.Warning);
        }
        // Defaults are used when no config snapshot has been applied yet.
        var policies = state.Snapshot?.Policies ?? new GatewayPolicies(1, 16, "warning");

        // Back-pressure / queue policy (§12.6): a full queue answers connector_busy.
        if (Interlocked.Increment(ref _pending) > policies.MaxPendingRequests)
        {
            // The counter is incremented before the comparison, then undone on rejection. For
            // example, with a limit of 16 and 16 requests admitted, the count reaches 17, drops
            // back to 16, and the request is answered connector_busy. The decrement in the finally
            // block below covers only admitted requests, because that try starts after this check.
            Interlocked.Decrement(ref _pending);
            return Fail(request.RequestId, "connector_busy", "The gateway's pending request queue is full.", retryable: true, level: LogLevel.Warning);
        }

        try
        {
            // The linked source cancels on shutdown or when the remaining time runs out. For
            // example, a deadline 5 seconds after nowUtc cancels after 5 seconds, including any
            // time spent waiting for the gate.
            using var deadlineCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCt);
            deadlineCts.CancelAfter(request.DeadlineUtc - nowUtc);

            var gate = _connectionGates.GetOrAdd(request.ConnectionId, _ => new SemaphoreSlim(policies.MaxConcurrentPerConnection, policies.MaxConcurrentPerConnection));
            // If the deadline fires while waiting here, the gate was never acquired and is not
            // released. The cancellation becomes deadline_exceeded below.
            await gate.WaitAsync(deadlineCts.Token);
            try
            {
                // Empty or whitespace arguments count as an empty object. Malformed JSON throws a
                // JsonException, which the generic catch turns into a retryable
                // connector_unavailable.
                using var argsDocument = JsonDocument.Parse(string.IsNullOrWhiteSpace(request.ArgumentsJson) ? "{}" : request.ArgumentsJson);
                // The request can tighten — never loosen — the configured freshness tolerance.
                if (QueryArgs.OptionalInt(argsDocument.RootElement, "max_age_seconds") is { } maxAge && maxAge < policy.MaximumProjectionAgeSeconds)
                {
                    // For example, a policy of 3600 with max_age_seconds 300 becomes 300, and −5
                    // becomes 0. A value of 7200 is ignored because it is not smaller.
                    policy = policy with { MaximumProjectionAgeSeconds = Math.Max(maxAge, 0) };
                }
                var syncStates = await store.GetSyncStatesAsync(request.ConnectionId, deadlineCts.Token);
                // When the catalogue has no entry, or ForGroup returns null, every family in the
                // manifest counts. Otherwise only families in both lists count, and an empty
                // overlap makes Freshness return null.
                var families = ProjectionFamilies.ForGroup(ToolCatalogue.Find(request.QueryId)?.ToolGroup);
                var lastSyncUtc = Freshness(syncStates, families is null ? active.Manifest.ProjectionFamilies : [.. active.Manifest.ProjectionFamilies.Intersect(families)]);
                var plan = QueryPlanner.Plan(policy, lastSyncUtc, true, nowUtc);
                logger.LogDebug("Request {RequestId} planned as {Plan} (lastSync {LastSyncUtc}).", request.RequestId, plan, lastSyncUtc);

                var started = Stopwatch.GetTimestamp();
                var result = await active.Plugin.ExecuteAsync(
                    new PluginQueryRequest(request.ConnectionId, request.QueryId, argsDocument.RootElement, plan, request.MaximumRows, request.MaximumResultBytes),
                    deadlineCts.Token);
                // Elapsed time covers only the plugin call, not the gate wait or the planning.
                logger.LogInformation("Completed request {RequestId} query {QueryId} via {Plan} in {ElapsedMs}ms.", request.RequestId, request.QueryId, plan, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);

                var finishedUtc = clock.GetUtcNow().UtcDateTime;
                var warnings = result.Warnings;
                if (plan == ExecutionPlan.ProjectionStale)
                {
                    // A null sync time reports 0 minutes. Math.Round uses banker's rounding by
                    // default, so 150 seconds (2.5 minutes) reports 2.
                    var ageMinutes = lastSyncUtc is null ? 0 : (int)Math.Round((nowUtc - lastSyncUtc.Value).TotalMinutes);
                    warnings = warnings.Concat([$"Projection is {ageMinutes} minutes old"]).ToArray();
                }

                // The data-source label follows the plan. The as-of time is the finish time for
                // live results, and otherwise the last sync time, falling back to the finish time
                // when that is null.
                var data = new QueryResult(
                    request.QueryId,
                    request.CompanyId,
                    request.ConnectionId,
                    active.Config.ConnectorType,
                    plan switch { ExecutionPlan.Live => "live_connector", ExecutionPlan.Projection => "local_projection", _ => "local_projection_stale" },
                    plan == ExecutionPlan.Live ? finishedUtc : (lastSyncUtc ?? finishedUtc),
                    finishedUtc,
                    result.BaseCurrency,
                    JsonSerializer.SerializeToElement(result.Data, GatewayJson.Options),
                    warnings,
                    null,
                    result.Quality,
                    result.UnavailableFields);

                // Only the Data element is measured, not the warnings or metadata around it, and
                // it is serialised without GatewayJson.Options.
                var encodedLength = JsonSerializer.SerializeToUtf8Bytes(data.Data).Length;
                if (encodedLength > request.MaximumResultBytes)
                {
                    return Fail(request.RequestId, "result_too_large", $"Result data is {encodedLength} bytes, over the {request.MaximumResultBytes} byte limit. Narrow the filters or use a smaller page size.", retryable: false, level: LogLevel.Warning);
                }

                return GatewayResponseEnvelope.Ok(request.RequestId, JsonSerializer.Serialize(data, GatewayJson.Options));
            }
            finally
            {
                // Runs once for every successful WaitAsync, including when the size check returns
                // early.
                gate.Release();
            }
        }
        catch (PluginQueryException ex)
        {
            // Plugin-defined codes and messages pass through unchanged and are always
            // non-retryable.
            return Fail(request.RequestId, ex.Code, ex.Message, retryable: false, exception: ex);
        }
        catch (OperationCanceledException) when (shutdownCt.IsCancellationRequested)
        {
            // Rethrown so ProcessAsync drops the request silently during shutdown instead of
            // sending a deadline error.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation comes from the deadline token, whether it fired in the gate
            // wait, the store read or the plugin call.
            return Fail(request.RequestId, "deadline_exceeded", "The query did not complete before its deadline.", retryable: true, level: LogLevel.Warning);
        }
        catch (Exception ex)
        {
            return Fail(request.RequestId, "connector_unavailable", $"The connector failed with {ex.GetType().Name}.", retryable: true, exception: ex, level: LogLevel.Error);
        }
        finally
        {
            // Runs for every request that passed the queue check, whatever the outcome.
            Interlocked.Decrement(ref _pending);
        }
    }

    /// <summary>The stalest family's last-sync time; null if any required family has never synced.</summary>
    private static DateTime? Freshness(IReadOnlyList<SyncStateRow> syncStates, IReadOnlyList<string> families)
    {
        // No required families is treated like a family that has never synced, so the planner sees
        // no sync time at all.
        if (families.Count == 0)
        {
            return null;
        }
        DateTime? oldest = null;
        foreach (var family in families)
        {
            // Only the first row for a family is considered. For example, A at 10:00 and B at
            // 09:00 give 09:00, and adding an unsynced C gives null.
            var lastSync = syncStates.FirstOrDefault(s => s.Family == family)?.LastSyncUtc;
            if (lastSync is null)
            {
                return null;
            }
            if (oldest is null || lastSync < oldest)
            {
                oldest = lastSync;
            }
        }
        return oldest;
    }

    private void StoreCompleted(string requestId, GatewayResponseEnvelope response)
    {
        var now = clock.GetUtcNow();
        // A repeated RequestId overwrites the earlier entry and its timestamp.
        _completed[requestId] = (response, now);
        // Every store scans the whole cache. ToList takes a copy first so removal does not happen
        // while the query is still enumerating.
        foreach (var expired in _completed.Where(e => now - e.Value.CompletedAt > DedupTtl).ToList())
        {
            _completed.TryRemove(expired.Key, out _);
        }
    }

    private GatewayResponseEnvelope Fail(string requestId, string code, string message, bool retryable, Exception? exception = null, LogLevel level = LogLevel.Warning)
    {
        // Logs at the caller's level, then wraps the code, message and retry flag in an error
        // envelope.
        logger.Log(level, exception, "Request {RequestId} failed: {ErrorCode} — {Message}", requestId, code, message);
        return GatewayResponseEnvelope.Fail(requestId, new QueryError(code, message, retryable, null, null));
    }

    private void ApplyShipLevel(string level)
    {
        // Parsing ignores case, so "information" maps to Information. Text that is not a LogLevel
        // name falls back to Warning. Enum.TryParse also accepts numeric strings.
        var parsed = Enum.TryParse<LogLevel>(level, ignoreCase: true, out var value) ? value : LogLevel.Warning;
        // Both the shipper and the global log-level setting receive the same parsed value.
        logShipper.MinLevel = parsed;
        GatewayLogLevel.ApplyShipLevel(parsed);
    }
}
