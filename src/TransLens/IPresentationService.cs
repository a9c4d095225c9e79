/*
 * The app's window and dialog openers, implemented by PresentationService: every view model that
 * opens another window or closes its own dialog receives this interface from the service provider.
 */
using Kamishibai;
using Wpf.Ui.Controls;

namespace TransLens;

/// <summary>Opens the app's windows and dialogs; see <see cref="PresentationService"/>.</summary>
public interface IPresentationService : IPresentationServiceBase
{
    /// <summary>Opens the log window.</summary>
    Task<IWindow> OpenLogWindowAsync(object? owner = default, OpenWindowOptions? options = default);

    /// <summary>Opens a translation window that shows the captured target with its translation.</summary>
    Task<IWindow> OpenCaptureMainWindowAsync(object? owner = default, OpenWindowOptions? options = default);

    /// <summary>Opens a translation window that lays the translation over the target.</summary>
    Task<IWindow> OpenOverlayMainWindowAsync(object? owner = default, OpenWindowOptions? options = default);

    /// <summary>Opens the error report for a failure of the target's translation.</summary>
    Task<bool> OpenErrorReportDialogAsync(string message, Exception ex, string target, string lastImagePath, object? owner = default, OpenDialogOptions? options = default);

    /// <summary>Opens the settings dialog for the target.</summary>
    Task<bool> OpenAllSettingsDialogAsync(string target, bool? applyMode, object? owner = default, OpenDialogOptions? options = default);

    /// <summary>Opens the environment check; true when the user continues.</summary>
    Task<bool> OpenEnvCheckDialogAsync(object? owner = default, OpenDialogOptions? options = default);

    /// <summary>Shows a message box and completes with the button pressed.</summary>
    Task<MessageBoxResult> ShowMessageAsync(MessageContext context, CancellationToken cancellationToken = default);

    /// <summary>Validates the settings in the validation dialog and returns every validator's result.</summary>
    Task<IReadOnlyList<ValidateResult>> OpenValidateAsync(TargetSettings settings);
}
