/*
 * The validation dialog's view model: it runs every registered settings validator on the target's
 * settings when it is created, shows the failures, and closes the dialog through
 * ValidationDialogCloseRecovery.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace TransLens.Modules.Validate;

/// <summary>Validates a target's settings for the validation dialog.</summary>
public partial class ValidateViewModel
{
    private readonly IPresentationService presentationService;
    private readonly ILogger<ValidateViewModel> logger;

    /// <summary>Runs <paramref name="validators"/> on <paramref name="settings"/>.</summary>
    public ValidateViewModel(IPresentationService presentationService, IEnumerable<ITargetSettingsValidator> validators, TargetSettings settings, ILogger<ValidateViewModel> logger)
    {
        this.presentationService = presentationService;
        this.logger = logger;
        Results = [.. validators.Select(validator => validator.Validate(settings))];
        Failures = [.. Results.Where(result => !result.IsValid)];
    }

    /// <summary>Every validator's result, in registration order.</summary>
    public IReadOnlyList<ValidateResult> Results { get; }

    /// <summary>The results that failed, which the dialog lists.</summary>
    public IReadOnlyList<ValidateResult> Failures { get; }

    /// <summary>The dialog's heading.</summary>
    public string Summary => Failures.Count == 0 ? "设置检查通过。" : $"设置检查发现 {Failures.Count} 个问题：";

    /// <summary>Closes the dialog given as <paramref name="window"/>; failing that, the dialog this view model belongs to.</summary>
    [RelayCommand]
    private Task CloseAsync(object? window) =>
        ValidationDialogCloseRecovery.CloseAsync(
            () => presentationService.CloseDialogAsync(true, window),
            () => presentationService.CloseDialogAsync(true, this),
            exception => logger.LogWarning(exception, "关闭设置检查对话框失败。"));
}
