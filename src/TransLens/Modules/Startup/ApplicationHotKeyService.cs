/*
 * The app's global hot keys: the bindings the user settings hold are registered with Win32
 * RegisterHotKey on the main window, and a pressed key acts on the foreground target. The open
 * translation window that owns the foreground (CurrentTranslationSelectionPolicy: the lone one, the
 * exact foreground window, else the only one whose process family holds it) is closed or has its
 * settings opened; with none, the toggle opens a translation window on the foreground window.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransLens.Modules.Main;
using TransLens.Modules.WindowDiscovery;
using TransLens.Stores;

namespace TransLens.Modules.Startup;

public readonly record struct ApplicationHotKeyBinding(
    int Id,
    ApplicationHotKeyModifiers Modifiers,
    uint VirtualKey,
    ApplicationHotKeyAction Action);

/// <summary>
/// Lists the bindings that could not be registered; empty when all succeeded.
/// </summary>
public sealed record ApplicationHotKeyRegistrationResult(
    IReadOnlyList<ApplicationHotKeyBinding> FailedBindings);

/// <summary>The modifier keys of a hot key, as the Win32 MOD_* flags of RegisterHotKey.</summary>
[Flags]
public enum ApplicationHotKeyModifiers
{
    None = 0,
    Alt = 0x1,
    Control = 0x2,
    Shift = 0x4,
    Win = 0x8,
}

/// <summary>What a hot key does.</summary>
public enum ApplicationHotKeyAction
{
    /// <summary>Closes the translation of the foreground target, or opens one on the foreground window.</summary>
    ToggleTranslation,

    /// <summary>Opens the settings of the foreground target.</summary>
    OpenSettings,
}

/// <summary>Registers the hot keys of <see cref="UserSettings.HotKeys"/> and carries out their actions.</summary>
public sealed class ApplicationHotKeyService(
    IMainWindowModule mainWindow,
    IProcessInfoStore processes,
    IPresentationService presentation,
    TargetWindowFamilyCoordinator family,
    IOptions<UserSettings> settings,
    ILogger<ApplicationHotKeyService> logger) : IDisposable
{
    private const int WmHotKey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private readonly List<ApplicationHotKeyBinding> registered = [];
    private nint window;

    /// <summary>Registers every binding on <paramref name="window"/>, whose messages go to <see cref="HandleMessage"/>.</summary>
    public ApplicationHotKeyRegistrationResult Register(nint window)
    {
        this.window = window;
        var failed = new List<ApplicationHotKeyBinding>();
        foreach (var binding in settings.Value.HotKeys)
        {
            if (RegisterHotKey(window, binding.Id, (uint)binding.Modifiers | ModNoRepeat, binding.VirtualKey))
            {
                registered.Add(binding);
                continue;
            }

            failed.Add(binding);
            logger.LogWarning("快捷键注册失败（可能已被占用）。Id={Id}, Modifiers={Modifiers}, Key=0x{Key:X}", binding.Id, binding.Modifiers, binding.VirtualKey);
        }

        return new ApplicationHotKeyRegistrationResult(failed);
    }

    /// <summary>Acts on a WM_HOTKEY of a registered binding; false for any other message.</summary>
    public bool HandleMessage(int message, nint wParam)
    {
        var index = message == WmHotKey ? registered.FindIndex(binding => binding.Id == wParam) : -1;
        if (index < 0)
            return false;

        _ = RunAsync(registered[index].Action, GetForegroundWindow());
        return true;
    }

    /// <summary>Carries out <paramref name="action"/> for the target that owns <paramref name="foreground"/>.</summary>
    internal async Task RunAsync(ApplicationHotKeyAction action, nint foreground)
    {
        try
        {
            var windows = mainWindow.Windows.ToList();
            var foregroundTarget = processes.GetWindows().FirstOrDefault(candidate => candidate.Hwnd == foreground);
            bool Related(nint target) => foregroundTarget is not null && family.IsRelatedProcess(target, (uint)foregroundTarget.ProcessId);
            var index = CurrentTranslationSelectionPolicy.SelectIndex([.. windows.Select(info => info.Target)], foreground, (target, _) => Related(target));
            switch (action)
            {
                case ApplicationHotKeyAction.ToggleTranslation when index >= 0:
                    windows[index].Window.Close();
                    break;
                // An ambiguous foreground (several related translations) opens nothing.
                case ApplicationHotKeyAction.ToggleTranslation when foregroundTarget is not null && !windows.Any(info => Related(info.Target)):
                    await mainWindow.OpenTranslationAsync(foregroundTarget);
                    break;
                case ApplicationHotKeyAction.OpenSettings when index >= 0:
                    await presentation.OpenAllSettingsDialogAsync(windows[index].Name, null);
                    break;
            }
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "快捷键操作失败。Action={Action}", action);
        }
    }

    /// <summary>Unregisters the hot keys.</summary>
    public void Dispose()
    {
        foreach (var binding in registered)
            UnregisterHotKey(window, binding.Id);
        registered.Clear();
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
