/*
 * An ILoggerProvider whose loggers append one line per Information-or-higher entry to a single
 * file. Each line records only the timestamp, level, category, event id and exception type name;
 * the message, state and formatter are not used.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using System.IO;

namespace ValroRia.Desktop.Services;

public sealed class SafeLogProvider(string path) : ILoggerProvider
{
    private readonly string _path = path;
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new SafeLogger(this, categoryName);

    public void Dispose() { }

    private sealed class SafeLogger(SafeLogProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Information;

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            // One lock per provider serializes writes from all of its loggers.
            lock (owner._gate)
            {
                try
                {
                    // Once the file passes 1,000,000 bytes it is moved to a .1 name, replacing any
                    // earlier one, so at most one older file remains.
                    if (System.IO.File.Exists(owner._path) && new System.IO.FileInfo(owner._path).Length > 1_000_000)
                        System.IO.File.Move(owner._path, owner._path + ".1", true);
                    System.IO.File.AppendAllText(owner._path, $"{DateTimeOffset.UtcNow:O} {level} {category} Event={id.Id} Exception={exception?.GetType().Name ?? "none"}{Environment.NewLine}");
                }
                catch (System.IO.IOException) { /* Diagnostics must never fail the UI. */ }
            }
        }
    }
}
