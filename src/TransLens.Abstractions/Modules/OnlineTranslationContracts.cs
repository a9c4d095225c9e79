/*
 * The vocabulary of an online translation's end state, shared by the translator plug-ins that
 * report it and the app that acts on it.
 */
namespace TransLens.Modules;

/// <summary>How an online translation request ended.</summary>
public enum OnlineTranslationTerminal
{
    Success,
    PartialTranslation,
    RetryableFailure,
    ProviderFailure,
    Circuit,
}

/// <summary>Why an online translation request failed.</summary>
public enum OnlineTranslationErrorClass
{
    Unknown,
    AuthenticationFailed,
    Cancelled,
    ContractViolation,
    InvalidResponse,
    NetworkFailure,
    Protocol,
    ProviderRejected,
    QualityRejected,
    RateLimited,
    RetryableClient,
    ServerUnavailable,
    ServiceDegraded,
    Timeout,
}

/// <summary>Whether a caller further down may retry the same request.</summary>
public enum OnlineTranslationRetryDisposition
{
    None,
    DownstreamSafe,
}

/// <summary>A translator that reports the end state of each batch with its translations.</summary>
public interface IOnlineTranslationOutcomeSource
{
    ValueTask<OnlineTranslationBatchOutcome> TranslateWithOutcomeAsync(TextInfo[] srcTexts);
}

/// <summary>A translator that governs its own network retries and circuit.</summary>
public interface IOnlineTranslationGovernanceSource
{
    bool IsNetworkGovernanceEnabled { get; }
}
