/*
 * The log window; it stops its view model following the log when it closes.
 */
using Wpf.Ui.Controls;

namespace TransLens.Modules.LogView;

/// <summary>Lists the app's log entries.</summary>
public partial class LogView : FluentWindow
{
    /// <summary>Builds the window.</summary>
    public LogView() => InitializeComponent();

    /// <summary>Disposes the view model with the window.</summary>
    protected override void OnClosed(EventArgs e)
    {
        (DataContext as IDisposable)?.Dispose();
        base.OnClosed(e);
    }
}
