/*
 * Writes Microsoft.Extensions.Logging records as single text lines to one shared file.
 * FileLoggerProvider opens the file once in append mode and writes a session header. It then hands
 * the same StreamWriter to every FileLogger it creates, caching one logger per category name. Each
 * FileLogger builds a line from a timestamp, a three-letter level code, the category and the
 * message, and writes it while holding a lock on that shared writer. Disposing the provider closes
 * the writer they all share.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;

namespace BrandInstaller.Logging;

/// <summary>
/// Appends structured log lines to a shared log file.
/// Writes are synchronous and flushed immediately — diagnostic logs
/// must survive crashes, so we never rely on deferred flushes.
/// </summary>
public sealed class FileLogger : ILogger
{
    private readonly string _categoryName;
    private readonly StreamWriter _writer;

    public FileLogger(string categoryName, StreamWriter writer)
    {
        _categoryName = categoryName;
        _writer = writer;
    }

    /// <summary>
    /// Scopes are not supported: returning null means scope state never appears in the output.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level except None is written; there is no minimum-level filter at this point.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        var message = formatter(state, exception);
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var level = logLevel switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???"
        };

        var line = $"[{timestamp}] [{level}] [{_categoryName}] {message}";

        // All loggers from one provider hold the same writer object. Locking it keeps a line and
        // its exception text together when several categories log at once.
        lock (_writer)
        {
            _writer.WriteLine(line);
            if (exception is not null)
            {
                _writer.WriteLine(exception.ToString());
            }
            _writer.Flush(); // Immediate flush — crash-safe
        }
    }
}

/// <summary>
/// Creates file-backed ILogger instances that share one log file.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new();
    private readonly StreamWriter _writer;
    private bool _disposed;

    public FileLoggerProvider(string logDirectory, string logFileName)
    {
        Directory.CreateDirectory(logDirectory);
        // FileShare.ReadWrite lets other processes open the log file while this session holds it
        // open for appending.
        var stream = new FileStream(
            Path.Combine(logDirectory, logFileName),
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite);
        _writer = new StreamWriter(stream) { AutoFlush = true };

        // The header is written straight to the writer, not through a logger, so it has no
        // timestamp or level prefix. The 80-character rules of '=' separate sessions in the
        // appended file.
        _writer.WriteLine(new string('=', 80));
        _writer.WriteLine($"  Session started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        _writer.WriteLine($"  Machine: {Environment.MachineName}");
        _writer.WriteLine($"  OS: {Environment.OSVersion}");
        _writer.WriteLine($"  User: {Environment.UserName}");
        _writer.WriteLine(new string('=', 80));
        _writer.Flush();
    }

    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, name => new FileLogger(name, _writer));

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _loggers.Clear();
        _writer.Dispose(); // Flushes remaining data and closes the file
    }
}
