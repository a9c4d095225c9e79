/*
 * Appends log lines at Information and above to daily files named translens-yyyyMMdd-NN.log, and
 * deletes all but the newest files. It moves to a new file when the local date changes or the
 * current file reaches the size cap. All loggers from one provider go through its Write under one
 * lock and share one writer and its file state. That writer is opened on the first write, reopened
 * after a failed write and closed for good on Dispose.
 */
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TransLens.Logging;

public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    private readonly object syncRoot = new();
    private readonly string logDirectory;
    private readonly long maxFileBytes;
    private readonly int retainedFileCount;

    private FileStream? stream;
    private StreamWriter? writer;
    private DateOnly currentDate;
    private int currentSequence;
    private bool disposed;

    public RollingFileLoggerProvider(string logDirectory, long maxFileBytes = 5 * 1024 * 1024, int retainedFileCount = 10)
    {
        this.logDirectory = logDirectory;
        // Small values are raised: a cap of 0 or 500 becomes 1024 bytes, and a retained count of 0
        // or less becomes 1.
        this.maxFileBytes = Math.Max(1024, maxFileBytes);
        this.retainedFileCount = Math.Max(1, retainedFileCount);
    }

    public ILogger CreateLogger(string categoryName) => new RollingFileLogger(this, categoryName);

    public void Dispose()
    {
        lock (syncRoot)
        {
            if (disposed)
                return;

            disposed = true;
            CloseWriter();
        }
    }

    internal void Write(LogLevel level, string category, EventId eventId, string message, Exception? exception)
    {
        lock (syncRoot)
        {
            if (disposed)
                return;

            try
            {
                EnsureWriter();
                var prefix = $"{DateTimeOffset.Now:O} [{level}] {category}";
                // The event part is added only when it carries something, e.g. Id 7 named Start
                // adds [7:Start], while the default event adds nothing.
                if (eventId.Id != 0 || !string.IsNullOrWhiteSpace(eventId.Name))
                    prefix += $" [{eventId.Id}:{eventId.Name}]";

                // The size cap is checked before writing, so a file can end past maxFileBytes by
                // the last entry written.
                writer!.WriteLine(prefix + " " + message);
                if (exception is not null)
                    writer.WriteLine(exception);
                writer.Flush();
            }
            catch
            {
                // File logging is best-effort and must never break translation.
                CloseWriter();
            }
        }
    }

    private void EnsureWriter()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (writer is not null && currentDate == today && stream!.Length < maxFileBytes)
            return;

        CloseWriter();
        Directory.CreateDirectory(logDirectory);
        currentDate = today;
        currentSequence = FindNextSequence(today);
        var path = Path.Combine(logDirectory, $"translens-{today:yyyyMMdd}-{currentSequence:D2}.log");
        // Append mode continues an existing file, and the sharing flags let others read or delete
        // it while it is held open.
        stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        CleanupOldFiles();
    }

    private int FindNextSequence(DateOnly date)
    {
        var prefix = $"translens-{date:yyyyMMdd}-";
        var max = -1;
        foreach (var file in Directory.EnumerateFiles(logDirectory, prefix + "*.log"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (int.TryParse(name.AsSpan(prefix.Length), out var seq))
                max = Math.Max(max, seq);
        }

        // The day's highest numbered file is reused while under the cap. With -00 full and -01 at
        // 2 MiB under a 5 MiB cap, 01 is returned and appended to. With no file for the day, max
        // stays -1 and numbering starts at 00.
        if (max >= 0)
        {
            var current = new FileInfo(Path.Combine(logDirectory, $"{prefix}{max:D2}.log"));
            if (current.Length < maxFileBytes)
                return max;
        }

        return max + 1;
    }

    private void CleanupOldFiles()
    {
        // Keeps the retainedFileCount most recently written files across all days, higher name
        // first on equal times, and deletes the rest; with 10 kept and 12 present, the two oldest
        // go.
        var oldFiles = Directory.EnumerateFiles(logDirectory, "translens-*.log")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ThenByDescending(file => file.Name, StringComparer.Ordinal)
            .Skip(retainedFileCount)
            .ToArray();

        foreach (var file in oldFiles)
        {
            try
            {
                file.Delete();
            }
            catch
            {
                // A busy file can be retried during a later write.
            }
        }
    }

    private void CloseWriter()
    {
        try
        {
            writer?.Dispose();
        }
        catch
        {
            // Ignore shutdown races while preserving the previous files.
        }

        // Clearing both makes the next Write go through EnsureWriter and open a file afresh;
        // disposing the writer also closes its stream.
        writer = null;
        stream = null;
    }

    private sealed class RollingFileLogger(RollingFileLoggerProvider provider, string categoryName) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            provider.Write(logLevel, categoryName, eventId, formatter(state, exception), exception);
        }
    }

    private sealed class NullScope : IDisposable
    {
        public static NullScope Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
