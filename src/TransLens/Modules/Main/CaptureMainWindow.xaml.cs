/*
 * The capture translation window: the captured target with its translated texts. While it is open
 * the target's process family is registered with TargetWindowFamilyCoordinator. It closes on its
 * view model's CloseMessage; closing it disposes its view model, which stops the capture.
 */
using CommunityToolkit.Mvvm.Messaging;
using TransLens.Modules.WindowDiscovery;
using Wpf.Ui.Controls;

namespace TransLens.Modules.Main;

/// <summary>Shows the captured target with its translation.</summary>
public partial class CaptureMainWindow : FluentWindow
{
    private readonly TargetWindowFamilyCoordinator family;
    private IDisposable? familyLease;

    /// <summary>Builds the window.</summary>
    public CaptureMainWindow(TargetWindowFamilyCoordinator family)
    {
        this.family = family;
        InitializeComponent();
        WeakReferenceMessenger.Default.Register<CaptureMainWindow, CloseMessage>(this, static (window, message) => window.CloseFor(message));
    }

    /// <summary>Closes the window, on its own thread, when the message is its view model's.</summary>
    internal void CloseFor(CloseMessage message) => Dispatcher.InvokeAsync(() =>
    {
        if (ReferenceEquals(message.ViewModel, DataContext))
            Close();
    });

    /// <summary>Registers the target's process family while the window is open.</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (DataContext is TranslationWindowViewModel { TargetHandle: not 0, TargetProcessId: not 0 } model)
            familyLease = family.Register(model.TargetHandle, model.TargetProcessId, model.TargetName);
    }

    /// <summary>Lets the family go and disposes the view model with the window.</summary>
    protected override void OnClosed(EventArgs e)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        familyLease?.Dispose();
        (DataContext as IDisposable)?.Dispose();
        base.OnClosed(e);
    }
}
