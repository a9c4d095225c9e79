/*
 * Carries one online-translation result for the UI: busy stop, display text, recovery action, and
 * optional message and button texts.
 */
namespace TransLens.Modules.Main;

internal readonly record struct OnlineTranslationUiDecision(
    bool StopBusy,
    string DisplayText,
    OnlineTranslationRecoveryAction RecoveryAction,
    bool ShowMessage,
    string? Message = null,
    string? Notice = null,
    string? PrimaryButtonText = null,
    string? SecondaryButtonText = null,
    string? CloseButtonText = null);
