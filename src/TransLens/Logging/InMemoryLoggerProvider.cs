/*
 * Sends log messages at Information level and above into one shared log store. The provider hands
 * the store it was given to every logger it creates. Each logger formats the message, stamps it
 * with local time and its category, and adds the entry to that store.
 */
using Microsoft.Extensions.Logging;
using TransLens.Stores;

namespace TransLens.Logging;

public sealed class InMemoryLoggerProvider : ILoggerProvider
{
    private readonly ILogStore loggerStore;

    public InMemoryLoggerProvider(ILogStore logStore)
    {
        loggerStore = logStore;
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new InMemoryLogger(categoryName, loggerStore);
    }

    public void Dispose()
    {

    }
}

public class InMemoryLogger : ILogger
{
    private readonly string categoryName;
    private readonly ILogStore loggerStore;

    public InMemoryLogger(string categoryName, ILogStore loggerStore)
    {
        this.categoryName = categoryName;
        this.loggerStore = loggerStore;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return logLevel >= LogLevel.Information;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        // Trace and Debug return here, so their formatter is never called.
        if (!IsEnabled(logLevel))
            return;

        var message = formatter(state, exception);
        var logEntry = new LogEntry(
            DateTime.Now,
            logLevel,
            categoryName,
            message,
            exception);

        loggerStore.AddLog(logEntry);
    }
}
