/*
 * The capture translation window: the captured target with its translated texts; closing it
 * disposes its view model, which stops the capture.
 */
using Wpf.Ui.Controls;

namespace TransLens.Modules.Main;

/// <summary>Shows the captured target with its translation.</summary>
public partial class CaptureMainWindow : FluentWindow
{
    /// <summary>Builds the window.</summary>
    public CaptureMainWindow() => InitializeComponent();

    /// <summary>Disposes the view model with the window.</summary>
    protected override void OnClosed(EventArgs e)
    {
        (DataContext as IDisposable)?.Dispose();
        base.OnClosed(e);
    }
}
