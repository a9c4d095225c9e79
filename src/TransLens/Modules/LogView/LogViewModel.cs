/*
 * The log window's view model: the entries the in-memory logger stored, then each new one as it
 * arrives (moved onto the thread that created the view model), newest last.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using TransLens.Stores;
using Wpf.Ui;

namespace TransLens.Modules.LogView;

/// <summary>Shows the app's log entries.</summary>
public partial class LogViewModel : IDisposable
{
    private readonly ILogStore? logStore;
    private readonly SynchronizationContext? context = SynchronizationContext.Current;

    /// <summary>Fills <see cref="Entries"/> from <paramref name="logStore"/> and follows it.</summary>
    public LogViewModel(ILogStore? logStore, IPresentationService? presentationService, ISnackbarService? snackbarService)
    {
        this.logStore = logStore;
        if (logStore is null)
            return;
        logStore.LogAdded += OnLogAdded;
        foreach (var entry in logStore.GetLogs())
            Entries.Add(entry);
    }

    /// <summary>The entries shown, oldest first; at most <see cref="LogStore.Capacity"/>.</summary>
    public ObservableCollection<LogEntry> Entries { get; } = [];

    /// <summary>Stops following the store.</summary>
    public void Dispose()
    {
        if (logStore is not null)
            logStore.LogAdded -= OnLogAdded;
    }

    /// <summary>Empties the window's list; the store and the log files keep the entries.</summary>
    [RelayCommand]
    private void Clear() => Entries.Clear();

    /// <summary>Opens the folder of the log files.</summary>
    [RelayCommand]
    private static void OpenLogFolder()
    {
        Directory.CreateDirectory(PathUtility.DiagnosticsDir);
        Process.Start(new ProcessStartInfo(PathUtility.DiagnosticsDir) { UseShellExecute = true });
    }

    private void OnLogAdded(LogEntry entry)
    {
        if (context is null || context == SynchronizationContext.Current)
            Add(entry);
        else
            context.Post(_ => Add(entry), null);
    }

    private void Add(LogEntry entry)
    {
        Entries.Add(entry);
        if (Entries.Count > LogStore.Capacity)
            Entries.RemoveAt(0);
    }
}
