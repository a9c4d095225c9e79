/*
 * The main window: the target list and the open translation windows of MainWindowModule. It owns
 * the app's dialogs while it is open, and receives the global hot keys: it registers them when its
 * handle exists, tells the user which could not be registered, and hands their messages on.
 */
using System.Windows.Interop;
using TransLens.Modules.Main;
using TransLens.Modules.Startup;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TransLens;

/// <summary>Picks the window to translate.</summary>
public partial class MainWindow : FluentWindow
{
    private readonly ApplicationHotKeyService hotKeys;
    private readonly IPresentationService presentation;

    /// <summary>Shows <paramref name="module"/> and lists the targets at once.</summary>
    public MainWindow(MainWindowModule module, ApplicationHotKeyService hotKeys, IPresentationService presentation)
    {
        this.hotKeys = hotKeys;
        this.presentation = presentation;
        SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
        InitializeComponent();
        DataContext = module;
        module.RefreshCommand.Execute(null);
    }

    /// <summary>Registers the hot keys on this window and receives their messages.</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source.AddHook((nint _, int message, nint wParam, nint _, ref bool handled) =>
        {
            handled |= hotKeys.HandleMessage(message, wParam);
            return 0;
        });
        var result = hotKeys.Register(source.Handle);
        if (result.FailedBindings.Count > 0)
        {
            var keys = string.Join("、", result.FailedBindings.Select(binding => $"{binding.Modifiers}+0x{binding.VirtualKey:X2}"));
            Loaded += async (_, _) => await presentation.ShowMessageAsync(new MessageContext("快捷键", $"以下快捷键已被其他程序占用，未能注册：{keys}"));
        }
    }
}
