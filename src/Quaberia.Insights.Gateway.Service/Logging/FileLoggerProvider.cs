using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Quaberia.Insights.Gateway.Service.Logging;

/// <summary>
/// Rolling daily log files <c>{prefix}-yyyyMMdd.log</c> in one directory; files older than the
/// retention are deleted when a new day's file is opened.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;
    private readonly string _prefix;
    private readonly LogLevel _minLevel;
    private readonly int _retainDays;
    private readonly Lock _gate = new();
    private StreamWriter? _writer;
    private DateOnly _day;

    public FileLoggerProvider(string directory, string prefix, LogLevel minLevel, int retainDays)
    {
        _directory = directory;
        _prefix = prefix;
        _minLevel = minLevel;
        _retainDays = retainDays;
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // Local time, so the day and the file turn at local midnight. It is taken before the lock,
        // so racing threads can write lines slightly out of time order.
        var now = DateTimeOffset.Now;
        lock (_gate)
        {
            var day = DateOnly.FromDateTime(now.DateTime);
            // The file opens on the first write, and again on the first write of a new local day.
            if (_writer is null || day != _day)
            {
                Open(day);
            }
            _writer!.WriteLine($"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {category}: {message}");
            if (exception is not null)
            {
                _writer.WriteLine(exception);
            }
        }
    }

    private void Open(DateOnly day)
    {
        _writer?.Dispose();
        Directory.CreateDirectory(_directory);
        // Stamps are yyyyMMdd, so ordinal order is date order. With 7 days' retention, opening day
        // D deletes stamps before D−7 and leaves eight files.
        var cutoff = day.AddDays(-_retainDays).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        foreach (var old in Directory.EnumerateFiles(_directory, _prefix + "-*.log"))
        {
            var stamp = Path.GetFileNameWithoutExtension(old)[(_prefix.Length + 1)..];
            if (string.CompareOrdinal(stamp, cutoff) < 0)
            {
                File.Delete(old);
            }
        }
        var stream = new FileStream(Path.Combine(_directory, _prefix + "-" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
            FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        // Each line is flushed at once, so a crash loses none already written.
        _writer = new StreamWriter(stream) { AutoFlush = true };
        _day = day;
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= provider._minLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Write(logLevel, category, formatter(state, exception), exception);
            }
        }
    }
}
