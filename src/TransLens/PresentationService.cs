/*
 * Opens the app's windows and dialogs by building each view model by hand, resolving its
 * dependencies from the service provider, and passing it to the base class's OpenWindowAsync or
 * OpenDialogAsync. Window openers return the opened window, and dialog openers return the dialog's
 * bool result. ShowMessageAsync builds a WPF UI MessageBox from a MessageContext.
 * OpenValidateAsync waits for the validation dialog to close before it reads the dialog's results.
 */
using Kamishibai;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransLens.Modules;
using TransLens.Modules.Capture;
using TransLens.Modules.EnvCheck;
using TransLens.Modules.ErrorReport;
using TransLens.Modules.LogView;
using TransLens.Modules.Main;
using TransLens.Modules.Settings;
using TransLens.Modules.Translate;
using TransLens.Modules.Validate;
using TransLens.Stores;
using Weikio.PluginFramework.AspNetCore;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace TransLens;

/// <summary>
/// Dependencies are resolved when each method is called, not when this service is constructed, so
/// every opened window or dialog gets whatever instances the provider gives at that moment.
/// </summary>
public class PresentationService : PresentationServiceBase, IPresentationService
{
    /// <summary>
    /// The provider used by every opener to resolve view model constructor arguments.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public PresentationService(IServiceProvider serviceProvider, INavigationFrameProvider navigationFrameProvider, IWindowService windowService)
        : base(serviceProvider, navigationFrameProvider, windowService)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// GetService returns null for an unregistered service, so a missing registration reaches the
    /// view model as a null argument instead of failing here.
    /// </summary>
    public Task<IWindow> OpenLogWindowAsync(object? owner = default, OpenWindowOptions? options = default) =>
        OpenWindowAsync(new LogViewModel(_serviceProvider.GetService<ILogStore>(), _serviceProvider.GetService<IPresentationService>(), _serviceProvider.GetService<ISnackbarService>()), owner, options);

    /// <summary>
    /// Resolves the same dependency list as the overlay opener below and differs only in the logger
    /// category, so a change to either view model's constructor needs a matching change here.
    /// </summary>
    public Task<IWindow> OpenCaptureMainWindowAsync(object? owner = default, OpenWindowOptions? options = default) =>
        OpenWindowAsync(new CaptureMainViewModel(_serviceProvider.GetService<IPresentationService>(), _serviceProvider.GetService<IOptionsSnapshot<TargetSettings>>(), _serviceProvider.GetService<IOptionsSnapshot<CommonSettings>>(), _serviceProvider.GetService<IOptionsSnapshot<CustomTranslationParam>>(), _serviceProvider.GetService<IProcessInfoStore>(), _serviceProvider.GetService<ICaptureModule>(), _serviceProvider.GetService<IOcrModule>(), _serviceProvider.GetService<ITranslateModule>(), _serviceProvider.GetService<ICacheModule>(), _serviceProvider.GetService<IColorModule>(), _serviceProvider.GetService<IEnumerable<IFilterModule>>(), _serviceProvider.GetService<ILogger<CaptureMainViewModel>>()), owner, options);

    public Task<IWindow> OpenOverlayMainWindowAsync(object? owner = default, OpenWindowOptions? options = default) =>
        OpenWindowAsync(new OverlayMainViewModel(_serviceProvider.GetService<IPresentationService>(), _serviceProvider.GetService<IOptionsSnapshot<TargetSettings>>(), _serviceProvider.GetService<IOptionsSnapshot<CommonSettings>>(), _serviceProvider.GetService<IOptionsSnapshot<CustomTranslationParam>>(), _serviceProvider.GetService<IProcessInfoStore>(), _serviceProvider.GetService<ICaptureModule>(), _serviceProvider.GetService<IOcrModule>(), _serviceProvider.GetService<ITranslateModule>(), _serviceProvider.GetService<ICacheModule>(), _serviceProvider.GetService<IColorModule>(), _serviceProvider.GetService<IEnumerable<IFilterModule>>(), _serviceProvider.GetService<ILogger<OverlayMainViewModel>>()), owner, options);

    /// <summary>
    /// The message, exception, target and image path go straight to the view model without any
    /// change.
    /// </summary>
    public Task<bool> OpenErrorReportDialogAsync(string message, Exception ex, string target, string lastImagePath, object? owner = default, OpenDialogOptions? options = default) =>
        OpenDialogAsync(new ErrorReportViewModel(_serviceProvider.GetService<IContentDialogService>(), _serviceProvider.GetService<IOptionsSnapshot<UserSettings>>(), message, ex, target, lastImagePath), owner, options);

    /// <summary>
    /// The provider passes itself in as an IServiceProvider argument, together with target and the
    /// nullable applyMode, which is passed through unchanged, null included.
    /// </summary>
    public Task<bool> OpenAllSettingsDialogAsync(string target, bool? applyMode, object? owner = default, OpenDialogOptions? options = default) =>
        OpenDialogAsync(new AllSettingsViewModel(_serviceProvider.GetService<PluginProvider>(), _serviceProvider.GetService<IOptionsSnapshot<UserSettings>>(), _serviceProvider.GetService<IServiceProvider>(), _serviceProvider.GetService<IUpdateChecker>(), _serviceProvider.GetService<IReviewRequestService>(), _serviceProvider.GetService<IContentDialogService>(), _serviceProvider.GetService<IPresentationService>(), _serviceProvider.GetService<IAutoTargetStore>(), _serviceProvider.GetService<IConfiguration>(), _serviceProvider.GetService<IEnumerable<ITargetSettingsValidator>>(), _serviceProvider.GetService<IMainWindowModule>(), _serviceProvider.GetService<LearnedPopupStore>(), _serviceProvider.GetService<ILogger<AllSettingsViewModel>>(), target, applyMode), owner, options);

    public Task<bool> OpenEnvCheckDialogAsync(object? owner = default, OpenDialogOptions? options = default) =>
        OpenDialogAsync(new EnvCheckViewModel(_serviceProvider.GetService<IEnvironmentCheck>(), _serviceProvider.GetService<IPresentationService>(), _serviceProvider.GetService<ILogger<EnvCheckViewModel>>()), owner, options);

    /// <summary>
    /// Button texts that are null or empty are not assigned, so those buttons keep the MessageBox's
    /// own defaults. Title and Message are always set.
    /// </summary>
    public Task<MessageBoxResult> ShowMessageAsync(MessageContext context, CancellationToken cancellationToken = default)
    {
        var messageBox = new MessageBox
        {
            Title = context.Title,
            Content = context.Message,
        };
        if (!string.IsNullOrEmpty(context.CloseButtonText))
        {
            messageBox.CloseButtonText = context.CloseButtonText;
        }
        if (!string.IsNullOrEmpty(context.PrimaryButtonText))
        {
            messageBox.PrimaryButtonText = context.PrimaryButtonText;
        }
        if (!string.IsNullOrEmpty(context.SecondaryButtonText))
        {
            messageBox.SecondaryButtonText = context.SecondaryButtonText;
        }
        // The returned result reflects the button the user pressed, and the token can cancel the
        // wait.
        return messageBox.ShowDialogAsync(true, cancellationToken);
    }

    /// <summary>
    /// Unlike the other openers, validators come from GetServices, which yields an empty sequence
    /// when none are registered. The logger comes from GetRequiredService, which throws if no
    /// logger is registered.
    /// </summary>
    public async Task<IReadOnlyList<ValidateResult>> OpenValidateAsync(TargetSettings settings)
    {
        var viewModel = new ValidateViewModel(
            this,
            _serviceProvider.GetServices<ITargetSettingsValidator>(),
            settings,
            _serviceProvider.GetRequiredService<ILogger<ValidateViewModel>>());
        // The dialog is owned by the application's main window and centred on it. The await makes
        // sure Results are read only after the dialog has closed.
        await OpenDialogAsync(viewModel, System.Windows.Application.Current.MainWindow, new OpenDialogOptions { WindowStartupLocation = WindowStartupLocation.CenterOwner });
        // The dialog's own bool result is ignored, and only the validator results are returned.
        return viewModel.Results;
    }
}

/// <summary>
/// Title and Message are required positional values, and the three button texts are optional
/// init-only overrides checked by ShowMessageAsync.
/// </summary>
public record MessageContext(string Title, string Message)
{
    public string? CloseButtonText { get; init; }
    public string? PrimaryButtonText { get; init; }
    public string? SecondaryButtonText { get; init; }
}
