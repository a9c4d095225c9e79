/*
 * The main window: the target list and the open translation windows of MainWindowModule. It owns
 * the app's dialogs while it is open.
 */
using TransLens.Modules.Main;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TransLens;

/// <summary>Picks the window to translate.</summary>
public partial class MainWindow : FluentWindow
{
    /// <summary>Shows <paramref name="module"/> and lists the targets at once.</summary>
    public MainWindow(MainWindowModule module)
    {
        SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
        InitializeComponent();
        DataContext = module;
        module.RefreshCommand.Execute(null);
    }
}
