/*
 * The main window's module: it lists the windows the user can translate, opens a translation
 * window on the chosen one in the mode the target's settings choose (overlay or capture), each in
 * a service scope of its own so that it gets the settings and modules as they are then, keeps the
 * open translation windows until they close, reopens those of a target whose settings were saved
 * (for the defaults, those of the targets without a Targets:<name> section of their own), and opens
 * the settings and the log.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Kamishibai;
using TransLens.Modules.Settings;
using TransLens.Stores;

namespace TransLens.Modules.Main;

/// <summary>What the main window does; the settings dialog reads the open translation windows.</summary>
public interface IMainWindowModule
{
    /// <summary>The open translation windows, oldest first.</summary>
    ObservableCollection<WindowInfo> Windows { get; }

    /// <summary>Opens a translation window on <paramref name="target"/>.</summary>
    Task<WindowInfo> OpenTranslationAsync(ProcessInfo target);

    /// <summary>Makes the open translation windows of <paramref name="target"/> (empty: those on the defaults) run with its saved settings, by opening them again.</summary>
    Task ApplySettingsAsync(string target);
}

/// <summary>The main window's view model and <see cref="IMainWindowModule"/>.</summary>
public partial class MainWindowModule(IPresentationService presentationService, IProcessInfoStore processInfoStore, IServiceScopeFactory scopes, IConfiguration configuration)
    : ObservableObject, IMainWindowModule
{
    private readonly Dictionary<WindowInfo, ProcessInfo> openOn = [];

    /// <inheritdoc />
    public ObservableCollection<WindowInfo> Windows { get; } = [];

    /// <summary>The windows that can be translated, as last listed.</summary>
    public ObservableCollection<ProcessInfo> Targets { get; } = [];

    /// <summary>The target chosen in the list.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    public partial ProcessInfo? SelectedTarget { get; set; }

    /// <inheritdoc />
    public async Task<WindowInfo> OpenTranslationAsync(ProcessInfo target)
    {
        processInfoStore.Current = target;
        var scope = scopes.CreateScope();
        var presentation = scope.ServiceProvider.GetRequiredService<IPresentationService>();
        IWindow window;
        try
        {
            window = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<TargetSettings>>().Value.Overlay
                ? await presentation.OpenOverlayMainWindowAsync()
                : await presentation.OpenCaptureMainWindowAsync();
        }
        catch
        {
            scope.Dispose();
            throw;
        }
        var info = new WindowInfo(target.Name, target.Hwnd, window);
        window.Closed += (_, _) =>
        {
            Windows.Remove(info);
            openOn.Remove(info);
            scope.Dispose();
        };
        Windows.Add(info);
        openOn[info] = target;
        return info;
    }

    /// <inheritdoc />
    public async Task ApplySettingsAsync(string target)
    {
        foreach (var (info, process) in openOn.Where(pair => pair.Key.Name == target
            || target.Length == 0 && !configuration.GetSection(ConfigurationPath.Combine(TargetSettingsSetup.TargetsSection, pair.Key.Name)).Exists()).ToList())
        {
            info.Window.Close();
            await OpenTranslationAsync(process);
        }
    }

    /// <summary>Lists the windows that can be translated again.</summary>
    [RelayCommand]
    private void Refresh()
    {
        Targets.Clear();
        foreach (var target in processInfoStore.GetWindows())
            Targets.Add(target);
    }

    private bool CanOpen() => SelectedTarget is not null;

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private Task OpenAsync() => OpenTranslationAsync(SelectedTarget!);

    /// <summary>Closes an open translation window.</summary>
    [RelayCommand]
    private static void Close(WindowInfo info) => info.Window.Close();

    /// <summary>Opens the settings of the chosen target (the common ones when none is chosen).</summary>
    [RelayCommand]
    private Task OpenSettingsAsync() => presentationService.OpenAllSettingsDialogAsync(SelectedTarget?.Name ?? string.Empty, true);

    [RelayCommand]
    private Task OpenLogAsync() => presentationService.OpenLogWindowAsync();
}
