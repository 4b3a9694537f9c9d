using System.Threading.Channels;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Gateway.Service.Config;

namespace Quaberia.Insights.Gateway.Service.Projections;

/// <summary>
/// Keeps each cloud-approved connection's <b>durable projection</b> fresh, so queries can be
/// served while the customer's connector is offline.
///
/// <para><b>One runner per connection</b>, each on its own timer, sharing one heartbeat. A
/// command (<see cref="TriggerSyncAsync"/>) bypasses the timers and syncs every connection now.</para>
///
/// <para>Everything writes through the connector's <see cref="IProjectionFetcher"/>, never
/// directly.</para>
/// </summary>
public sealed partial class SyncScheduler : IAsyncDisposable
{
    // Fine enough that a narrow interval is honoured closely, coarse enough to stay off the CPU.
    private static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(15);

    private readonly ProjectionStore _store;
    private readonly SyncSettingsStore _settings;
    private readonly TimeProvider _clock;
    private readonly ILogger<SyncScheduler> _logger;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private volatile bool _paused;

    public SyncScheduler(
        ProjectionStore store,
        SyncSettingsStore settings,
        TimeProvider clock,
        ILogger<SyncScheduler> logger)
    {
        _store = store;
        _settings = settings;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// When true the scheduled loop does nothing, so projection reads and writes never compete
    /// with the installed connector.
    /// <para>An explicit <see cref="TriggerSyncAsync"/> still runs: that comes from an operator.</para>
    /// </summary>
    public bool Paused
    {
        get => _paused;
        set => _paused = value;
    }

    /// <summary>Starts (or no-ops if already running) the loop for an approved connection.</summary>
    public void Start(ActiveConnection connection)
    {
        lock (_gate)
        {
            var id = connection.Config.ConnectionId;
            // A repeat Start for a known id returns early, keeping the existing entry and its
            // last-run time.
            if (_entries.ContainsKey(id))
            {
                return;
            }

            _entries[id] = new Entry(connection);

            // The first connection starts the loop and every later connection shares it. After
            // DisposeAsync clears the loop, a new Start launches a fresh one.
            if (_loopTask is null)
            {
                _loopCts = new CancellationTokenSource();
                _loopTask = Task.Run(() => RunLoopAsync(_loopCts.Token));
            }
        }
    }

    /// <summary>
    /// Stops a connection's runner without touching the loop — used when one enrolment ends but
    /// others keep syncing. Disposing the loop itself stops everything.
    /// </summary>
    public async Task StopAsync(string connectionId)
    {
        Entry? entry;
        lock (_gate)
        {
            // Removed under the lock so that later snapshots no longer contain it.
            if (!_entries.Remove(connectionId, out entry))
            {
                return;
            }
        }

        // The entry is no longer visible to the loop, so this waits only for an in-flight run.
        await entry.RunGate.WaitAsync();
        // The gate is released straight away; acquiring it only served to wait out any current
        // holder.
        entry.RunGate.Release();
    }

    /// <summary>Syncs every connection immediately, on the caller's request.</summary>
    public async Task TriggerSyncAsync(CancellationToken ct)
    {
        // Connections run one after another on the caller's token, and Paused is not checked here.
        foreach (var entry in Snapshot())
        {
            await SyncOnceAsync(entry, ct);
        }
    }

    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? cts;
        Task? task;
        // The fields are swapped out under the lock, and the cancel and await happen outside it
        // because a lock cannot span an await. A second DisposeAsync finds no source and returns.
        lock (_gate)
        {
            cts = _loopCts;
            task = _loopTask;
            _loopCts = null;
            _loopTask = null;
            _entries.Clear();
        }

        if (cts is null)
        {
            return;
        }

        await cts.CancelAsync();
        try
        {
            await (task ?? Task.CompletedTask);
        }
        catch (OperationCanceledException)
        {
        }
        cts.Dispose();
    }

    private List<Entry> Snapshot()
    {
        lock (_gate)
        {
            // Returns a copy, so a Start or StopAsync during a pass does not disturb the
            // iteration.
            return _entries.Values.ToList();
        }
    }

    /// <summary>
    /// Decides whether a run is due. Measured from the <i>last run</i>, not from a fixed clock, so
    /// an interval change or a missed heartbeat never stacks up catch-up cycles.
    /// </summary>
    public static bool IsDue(DateTime? lastRunUtc, DateTime nowUtc, int intervalSeconds)
    {
        // A connection that has never run is due at once, so a new one syncs on the next pass.
        if (lastRunUtc is null)
        {
            return true;
        }

        // Example: with an interval of 300 and a last run at 10:00:00, the run is not due at
        // 10:04:59 and is due at 10:05:00.
        return (nowUtc - lastRunUtc.Value).TotalSeconds >= intervalSeconds;
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // The timer uses the injected TimeProvider so that a fake clock can drive the heartbeats.
        using var timer = new PeriodicTimer(Heartbeat, _clock);
        try
        {
            // The first pass runs before the first tick, so syncing starts immediately. After
            // that, a due run can wait up to one 15 s heartbeat.
            while (!ct.IsCancellationRequested)
            {
                foreach (var entry in Snapshot())
                {
                    // Checked per entry, so pausing takes effect in the middle of a pass.
                    if (_paused)
                    {
                        continue;
                    }
                    if (!IsDue(entry.LastRunUtc, _clock.GetUtcNow().UtcDateTime, _settings.EffectiveIntervalSeconds(entry.Connection.Config.ConnectionId)))
                    {
                        continue;
                    }
                    try
                    {
                        await SyncOnceAsync(entry, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the loop. Any other failure is logged and the
                        // remaining connections still run.
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Sync cycle failed for connection {ConnectionId}.", entry.Connection.Config.ConnectionId);
                    }
                }

                if (!await timer.WaitForNextTickAsync(ct))
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private sealed class Entry
    {
        public Entry(ActiveConnection connection)
        {
            Connection = connection;
            // A count of one allows at most one holder at a time per connection.
            RunGate = new SemaphoreSlim(1, 1);
        }

        public ActiveConnection Connection { get; }
        public SemaphoreSlim RunGate { get; }
        public DateTime? LastRunUtc { get; set; }
    }
}
