using System.Threading.Channels;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Config;
using Quaberia.Insights.Gateway.Service.Enrolment;

namespace Quaberia.Insights.Gateway.Service.Logging;

/// <summary>
/// Ships gateway log events to the cloud for in-app support diagnostics.
///
/// <para>Only events <b>at or above <see cref="MinLevel"/></b> (default <c>Warning</c>) are
/// captured, and they are sent only once the device is enrolled.</para>
///
/// <para>Shipping is batched, bounded (a full channel drops the oldest event), and strictly
/// best-effort: a batch that fails to reach the cloud is logged and dropped — log delivery never
/// blocks, retries, or back-pressures the gateway.</para>
/// </summary>
public sealed class LogShipper : BackgroundService, ILoggerProvider
{
    private readonly DeviceIdentityStore _identity;
    private readonly GatewayCloudClient _cloud;
    private readonly ILogger<LogShipper> _logger;

    /// <summary>The most events held in flight; beyond this the oldest is dropped, never blocking the caller.</summary>
    private const int Capacity = 1000;

    /// <summary>Events per request — bounded so one ship cannot become an unbounded payload.</summary>
    private const int MaxBatch = 200;

    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// With DropOldest a write never waits. Once 1000 events are held, the next one evicts the
    /// oldest, so the newest events survive an outage or the time before enrolment.
    /// </summary>
    private readonly Channel<GatewayLogEventDto> _queue = Channel.CreateBounded<GatewayLogEventDto>(
        new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.DropOldest });

    // The shipping threshold, reassignable at runtime.
    private volatile LogLevel _minLevel = LogLevel.Warning;

    public LogShipper(DeviceIdentityStore identity, GatewayCloudClient cloud, ILogger<LogShipper> logger)
    {
        _identity = identity;
        _cloud = cloud;
        _logger = logger;
    }

    /// <summary>
    /// The shipping threshold: only events at or above this level are captured.
    /// </summary>
    public LogLevel MinLevel
    {
        get => _minLevel;
        set => _minLevel = value;
    }

    /// <summary>
    /// Every logger reads the shipper's live threshold, so changing MinLevel also affects loggers
    /// that already exist.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new ShipLogger(this, categoryName);

    /// <summary>
    /// Flushes on a timer. Best-effort: a failed batch is logged and dropped (bounding memory)
    /// while the gateway keeps running, so log shipping can never stop the gateway.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var timer = new PeriodicTimer(FlushInterval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // Checked on each tick rather than once, so shipping starts on the first tick
                // after enrolment without a restart.
                if (_identity.LoadEnrolment() is null)
                {
                    // Nothing ships before enrolment; queued events wait for a later tick.
                    continue;
                }
                var events = new List<GatewayLogEventDto>(MaxBatch);
                // At most 200 events go per tick. A full queue of 1000 drains over five ticks,
                // about 2.5 minutes at the 30 s interval.
                while (events.Count < MaxBatch && _queue.Reader.TryRead(out var next))
                {
                    events.Add(next);
                }

                if (events.Count == 0)
                {
                    continue;
                }

                // Failures other than shutdown are logged and the batch is discarded. Once
                // stopping is requested, the exception is not caught here.
                try
                {
                    await _cloud.ShipLogsAsync(new GatewayLogBatch(events), stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Failed to ship {Count} log events; batch dropped.", events.Count);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown — nothing shipped after stop; logging it would be noise.
        }
    }

    private void Enqueue(LogLevel level, string category, string message, Exception? exception)
    {
        // The result of TryWrite is ignored, because a DropOldest channel does not refuse a write
        // for being full.
        _queue.Writer.TryWrite(new GatewayLogEventDto(
            DateTime.UtcNow,
            level.ToString(),
            category,
            message,
            exception?.ToString()));
    }

    private sealed class ShipLogger(LogShipper shipper, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not captured, so shipped events carry only the level, category, message and
        /// exception.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None is never enabled. Excluded categories are matched by ordinal prefix, so their
        /// sub-namespaces are excluded too.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None
            && logLevel >= shipper._minLevel
            // HTTP client entries are not shipped: shipping itself travels over HTTP.
            && !category.StartsWith("System.Net.Http", StringComparison.Ordinal)
            // The shipper's own entries are not shipped, so a failed ship never re-queues itself.
            && !category.StartsWith("Quaberia.Insights.Gateway.Service.Logging", StringComparison.Ordinal);

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Checked before formatting, so messages below the threshold cost nothing to build.
            if (!IsEnabled(logLevel))
            {
                return;
            }
            shipper.Enqueue(logLevel, category, formatter(state, exception), exception);
        }
    }
}
