/*
 * Stand-in for the Kamishibai presentation library (not served here). It opens the view
 * registered for a view model with AddPresentation, sets the view model as its DataContext and
 * shows it; a dialog completes with its DialogResult, which CloseDialogAsync sets.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Kamishibai;

/// <summary>Where a window opens.</summary>
public enum WindowStartupLocation
{
    Manual,
    CenterScreen,
    CenterOwner,
}

/// <summary>How a window is opened.</summary>
public class OpenWindowOptions
{
    public WindowStartupLocation WindowStartupLocation { get; set; }
}

/// <summary>How a dialog is opened.</summary>
public class OpenDialogOptions
{
    public WindowStartupLocation WindowStartupLocation { get; set; }
}

/// <summary>Marks a view model that is opened as a dialog.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class OpenDialogAttribute : Attribute;

/// <summary>Marks a constructor parameter that is resolved from the service provider.</summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class InjectAttribute : Attribute;

/// <summary>An opened window.</summary>
public interface IWindow
{
    /// <summary>The view model of the window.</summary>
    object? DataContext { get; }

    /// <summary>Raised once the window has closed.</summary>
    event EventHandler? Closed;

    void Close();
}

/// <summary>Frames that pages navigate in; the app has none.</summary>
public interface INavigationFrameProvider;

/// <inheritdoc />
public class NavigationFrameProvider : INavigationFrameProvider;

/// <summary>Shows WPF windows.</summary>
public interface IWindowService
{
    /// <summary>Shows the window; completes with its dialog result when <paramref name="dialog"/> is true, at once otherwise.</summary>
    Task<bool> ShowAsync(Window window, object? owner, WindowStartupLocation location, bool dialog);
}

/// <inheritdoc />
public class WindowService : IWindowService
{
    public Task<bool> ShowAsync(Window window, object? owner, WindowStartupLocation location, bool dialog)
    {
        if (owner is Window ownerWindow && ownerWindow != window && ownerWindow.IsLoaded)
            window.Owner = ownerWindow;
        window.WindowStartupLocation = location switch
        {
            WindowStartupLocation.CenterOwner when window.Owner is not null => System.Windows.WindowStartupLocation.CenterOwner,
            WindowStartupLocation.Manual => System.Windows.WindowStartupLocation.Manual,
            _ => System.Windows.WindowStartupLocation.CenterScreen,
        };
        if (!dialog)
        {
            window.Show();
            return Task.FromResult(true);
        }
        return Task.FromResult(window.ShowDialog() == true);
    }
}

/// <summary>Closes dialogs.</summary>
public interface IPresentationServiceBase
{
    /// <summary>Closes the dialog given as its window or its view model, with <paramref name="dialogResult"/>.</summary>
    Task CloseDialogAsync(bool dialogResult, object? window = null);
}

/// <summary>Opens the views registered for view models.</summary>
public abstract class PresentationServiceBase(
    IServiceProvider serviceProvider,
    INavigationFrameProvider navigationFrameProvider,
    IWindowService windowService) : IPresentationServiceBase
{
    /// <summary>The view types by view model type, filled by <see cref="PresentationServiceCollectionExtensions.AddPresentation{TView, TViewModel}"/>.</summary>
    internal static Dictionary<Type, Type> Views { get; } = [];

    public async Task<IWindow> OpenWindowAsync<TViewModel>(TViewModel viewModel, object? owner = null, OpenWindowOptions? options = null)
        where TViewModel : notnull
    {
        var window = CreateView(viewModel);
        await windowService.ShowAsync(window, owner, options?.WindowStartupLocation ?? WindowStartupLocation.CenterScreen, dialog: false);
        return new WindowHandle(window);
    }

    public Task<bool> OpenDialogAsync<TViewModel>(TViewModel viewModel, object? owner = null, OpenDialogOptions? options = null)
        where TViewModel : notnull =>
        windowService.ShowAsync(CreateView(viewModel), owner, options?.WindowStartupLocation ?? WindowStartupLocation.CenterOwner, dialog: true);

    public Task CloseDialogAsync(bool dialogResult, object? window = null)
    {
        var dialog = window as Window
            ?? Application.Current.Windows.OfType<Window>().FirstOrDefault(w => ReferenceEquals(w.DataContext, window))
            ?? throw new InvalidOperationException("The dialog to close was not found.");
        dialog.DialogResult = dialogResult;
        return Task.CompletedTask;
    }

    private Window CreateView(object viewModel)
    {
        if (!Views.TryGetValue(viewModel.GetType(), out var viewType))
            throw new InvalidOperationException($"No view is registered for {viewModel.GetType().Name}.");
        var window = (Window)ActivatorUtilities.CreateInstance(serviceProvider, viewType);
        window.DataContext = viewModel;
        return window;
    }

    private sealed class WindowHandle(Window window) : IWindow
    {
        public object? DataContext => window.DataContext;

        public event EventHandler? Closed
        {
            add => window.Closed += value;
            remove => window.Closed -= value;
        }

        public void Close() => window.Close();
    }
}

/// <summary>Registers views for view models.</summary>
public static class PresentationServiceCollectionExtensions
{
    /// <summary>Registers <typeparamref name="TView"/> as the view opened for <typeparamref name="TViewModel"/>.</summary>
    public static IServiceCollection AddPresentation<TView, TViewModel>(this IServiceCollection services)
        where TView : Window
    {
        PresentationServiceBase.Views[typeof(TViewModel)] = typeof(TView);
        services.AddTransient<TView>();
        return services;
    }
}
