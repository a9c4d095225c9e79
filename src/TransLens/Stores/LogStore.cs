/*
 * Keeps the newest log entries in memory for the log window. InMemoryLoggerProvider adds every
 * entry at Information level and above; the log window reads a copy of what is kept.
 */
using Microsoft.Extensions.Logging;

namespace TransLens.Stores;

/// <summary>One log message as the log window shows it.</summary>
public sealed record LogEntry(DateTime Time, LogLevel Level, string Category, string Message, Exception? Exception);

/// <summary>Holds the log entries of the running app.</summary>
public interface ILogStore
{
    /// <summary>Adds one entry; the oldest entries make room once the store is full.</summary>
    void AddLog(LogEntry entry);

    /// <summary>A copy of the kept entries, oldest first.</summary>
    IReadOnlyList<LogEntry> GetLogs();

    /// <summary>Raised on the logging thread after an entry was added.</summary>
    event Action<LogEntry>? LogAdded;
}

/// <summary>A thread-safe <see cref="ILogStore"/> that keeps the newest <see cref="Capacity"/> entries.</summary>
public sealed class LogStore : ILogStore
{
    /// <summary>How many entries are kept.</summary>
    public const int Capacity = 1000;

    private readonly Queue<LogEntry> entries = new();

    /// <inheritdoc />
    public event Action<LogEntry>? LogAdded;

    /// <inheritdoc />
    public void AddLog(LogEntry entry)
    {
        lock (entries)
        {
            entries.Enqueue(entry);
            if (entries.Count > Capacity)
            {
                entries.Dequeue();
            }
        }
        LogAdded?.Invoke(entry);
    }

    /// <inheritdoc />
    public IReadOnlyList<LogEntry> GetLogs()
    {
        lock (entries)
        {
            return entries.ToArray();
        }
    }
}
