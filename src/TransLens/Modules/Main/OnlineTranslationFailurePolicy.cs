/*
 * Maps online-translation failures to recovery actions and decides whether a failing call may fall
 * back or start a cooldown. DecideRecovery works directly on a terminal result. The
 * Exception-based methods first try OnlineTranslationTerminalMetadata.TryGet; when no metadata is
 * attached, or governance is off, they fall back to exception-type checks or a fixed answer.
 * IsRecoverableGovernedFailure is the shared rule. It accepts provider failures with
 * invalid-response or protocol errors, and provider rejections carrying a 5xx status or a
 * downstream-safe retryable disposition.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace TransLens.Modules.Main;

/// <summary>
/// Canonical classification and recovery policy for online translation
/// failures, including legacy non-governed providers.
/// </summary>
internal static class OnlineTranslationFailurePolicy
{
    public static OnlineTranslationRecoveryAction DecideRecovery(
        OnlineTranslationTerminalResult terminal)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        if (terminal.Terminal == OnlineTranslationTerminal.Success)
            return OnlineTranslationRecoveryAction.None;
        // Account failures are checked before error classes. A quota error classified as
        // RateLimited therefore still asks for user account action instead of a transient retry.
        if (IsKnownAccountFailure(terminal))
            return OnlineTranslationRecoveryAction.UserAccountAction;

        if (terminal.ErrorClass == OnlineTranslationErrorClass.RateLimited)
        {
            return OnlineTranslationRecoveryAction.RetryTransient;
        }

        if (terminal.ErrorClass ==
            OnlineTranslationErrorClass.AuthenticationFailed)
        {
            return OnlineTranslationRecoveryAction.UserCredentialAction;
        }

        // A provider rejection retries only for statuses 500 to 599, or for a retryable failure
        // marked downstream-safe. For example, 503 gives RetryTransient and 400 gives
        // UnknownProviderRejection. Cancellation is treated as transient here.
        return terminal.ErrorClass switch
        {
            // The user is asked to check the network; the retry still follows the backoff.
            OnlineTranslationErrorClass.NetworkFailure or
                OnlineTranslationErrorClass.Timeout =>
                OnlineTranslationRecoveryAction.CheckNetwork,
            OnlineTranslationErrorClass.ServerUnavailable or
                OnlineTranslationErrorClass.Cancelled =>
                OnlineTranslationRecoveryAction.RetryTransient,
            OnlineTranslationErrorClass.ProviderRejected
                when terminal.StatusCode is >= 500 and <= 599 ||
                     (terminal.Terminal ==
                          OnlineTranslationTerminal.RetryableFailure &&
                      terminal.RetryDisposition ==
                          OnlineTranslationRetryDisposition.DownstreamSafe) =>
                OnlineTranslationRecoveryAction.RetryTransient,
            OnlineTranslationErrorClass.InvalidResponse or
                OnlineTranslationErrorClass.Protocol =>
                OnlineTranslationRecoveryAction.ContentFallback,
            _ => OnlineTranslationRecoveryAction.UnknownProviderRejection
        };
    }

    public static bool CanRecoverLegacyProviderFailure(
        Exception error,
        string? translatorName,
        bool governanceEnabled)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Only translator names starting with the exact, case-sensitive prefix "LLMTranslator:"
        // can recover. Null, empty or whitespace names return false.
        if (string.IsNullOrWhiteSpace(translatorName) ||
            !translatorName.StartsWith("LLMTranslator:", StringComparison.Ordinal))
        {
            return false;
        }

        // With governance off, or with governance on but no metadata attached, the exception type
        // decides. Only attached metadata switches to the governed rule.
        if (!governanceEnabled)
            return IsLegacyRecoverableProviderException(error);
        if (!OnlineTranslationTerminalMetadata.TryGet(error, out var terminal))
            return IsLegacyRecoverableProviderException(error);
        return IsRecoverableGovernedFailure(terminal);
    }

    public static bool CanFallbackLegacyReflow(
        Exception error,
        bool governanceEnabled)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Cancellation never falls back to reflow, even with governance disabled.
        if (error is OperationCanceledException)
            return false;
        // With governance off, every other exception allows the reflow fallback.
        if (!governanceEnabled)
            return true;
        // An exception without metadata may fall back. With metadata, only recoverable governed
        // failures may.
        return !OnlineTranslationTerminalMetadata.TryGet(
            error,
            out var terminal) || IsRecoverableGovernedFailure(terminal);
    }

    public static bool CanFallbackUnifiedFrame(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        if (error is OperationCanceledException)
            return false;
        // This is the same rule as the reflow fallback with governance always on.
        return !OnlineTranslationTerminalMetadata.TryGet(
            error,
            out var terminal) || IsRecoverableGovernedFailure(terminal);
    }

    public static bool ShouldStartLegacyRetryCooldown(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // A cooldown starts only for governed provider failures of the invalid-response or
        // protocol class. An exception without metadata never starts one.
        return OnlineTranslationTerminalMetadata.TryGet(error, out var terminal)
               && terminal.Terminal == OnlineTranslationTerminal.ProviderFailure
               && terminal.ErrorClass is OnlineTranslationErrorClass.InvalidResponse
                   or OnlineTranslationErrorClass.Protocol;
    }

    private static bool IsRecoverableGovernedFailure(
        OnlineTranslationTerminalResult terminal)
    {
        // Malformed or protocol-breaking provider output is recoverable whatever its status code.
        if (terminal.Terminal == OnlineTranslationTerminal.ProviderFailure &&
            terminal.ErrorClass is OnlineTranslationErrorClass.InvalidResponse
                or OnlineTranslationErrorClass.Protocol)
        {
            return true;
        }
        if (terminal.ErrorClass != OnlineTranslationErrorClass.ProviderRejected)
            return false;
        // ProviderFailure with 502 is recoverable, but with 429 or no status it is not.
        // RetryableFailure is recoverable only when marked DownstreamSafe, whatever its status.
        return terminal.Terminal switch
        {
            OnlineTranslationTerminal.ProviderFailure =>
                terminal.StatusCode is >= 500 and <= 599,
            OnlineTranslationTerminal.RetryableFailure =>
                terminal.RetryDisposition ==
                    OnlineTranslationRetryDisposition.DownstreamSafe,
            _ => false
        };
    }

    /// <summary>
    /// The client-result exception is matched by exact full type name, so subclasses of it do not
    /// match, whereas the three is patterns also match derived types.
    /// </summary>
    private static bool IsLegacyRecoverableProviderException(Exception error)
    {
        // Only pre-truth-source recovery uses type fallback. Authentication
        // and unclear provider rejection remain visible through metadata.
        return error is HttpRequestException or
                       InvalidDataException or
                       JsonException ||
               string.Equals(
                   error.GetType().FullName,
                   "System.ClientModel.ClientResultException",
                   StringComparison.Ordinal);
    }

    private static bool IsKnownAccountFailure(
        OnlineTranslationTerminalResult terminal)
    {
        // The insufficient_quota identity counts for any provider, matched case-insensitively
        // against either the error code or the error type.
        if (HasProviderErrorIdentity(terminal, "insufficient_quota"))
            return true;
        // A missing status code reads as 0 here, so only an explicit 402 from that provider family
        // counts.
        if (IsProvider(terminal, "DeepSeek") &&
            terminal.StatusCode.GetValueOrDefault() == 402)
        {
            return true;
        }
        // For this provider family, only the two listed identities count; any other error from it
        // is not an account failure.
        if (IsProvider(terminal, "AlibabaBailian"))
        {
            return HasProviderErrorIdentity(terminal, "Arrearage") ||
                   HasProviderErrorIdentity(terminal, "AllocationQuota.FreeTierOnly");
        }
        return IsProvider(terminal, "Doubao") &&
               (HasProviderErrorIdentity(terminal, "AccountOverdueError") ||
                HasProviderErrorIdentity(terminal, "QuotaExceeded"));
    }

    private static bool IsProvider(
        OnlineTranslationTerminalResult terminal,
        string providerFamily)
        => string.Equals(
            terminal.ProviderFamily,
            providerFamily,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A match on either the error code or the error type is enough, and a null field simply fails
    /// to match.
    /// </summary>
    private static bool HasProviderErrorIdentity(
        OnlineTranslationTerminalResult terminal,
        string value)
        => string.Equals(
               terminal.ProviderErrorCode,
               value,
               StringComparison.OrdinalIgnoreCase) ||
           string.Equals(
               terminal.ProviderErrorType,
               value,
               StringComparison.OrdinalIgnoreCase);
}
