/*
 * The capture translation window: the captured target with its translated texts. It closes on its
 * view model's CloseMessage; closing it disposes its view model, which stops the capture.
 */
using CommunityToolkit.Mvvm.Messaging;
using Wpf.Ui.Controls;

namespace TransLens.Modules.Main;

/// <summary>Shows the captured target with its translation.</summary>
public partial class CaptureMainWindow : FluentWindow
{
    /// <summary>Builds the window.</summary>
    public CaptureMainWindow()
    {
        InitializeComponent();
        WeakReferenceMessenger.Default.Register<CaptureMainWindow, CloseMessage>(this, static (window, message) => window.CloseFor(message));
    }

    /// <summary>Closes the window, on its own thread, when the message is its view model's.</summary>
    internal void CloseFor(CloseMessage message) => Dispatcher.InvokeAsync(() =>
    {
        if (ReferenceEquals(message.ViewModel, DataContext))
            Close();
    });

    /// <summary>Disposes the view model with the window.</summary>
    protected override void OnClosed(EventArgs e)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        (DataContext as IDisposable)?.Dispose();
        base.OnClosed(e);
    }
}
