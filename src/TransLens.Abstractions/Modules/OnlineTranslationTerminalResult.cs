/*
 * An immutable record of how an online translation stage ended; the positional fields are required
 * and the init properties are optional extras.
 */
namespace TransLens.Modules;

/// <summary>
/// 在线翻译阶段的终态。状态码仅表示 HTTP 响应。
/// </summary>
public sealed record OnlineTranslationTerminalResult(
    string RequestId,
    OnlineTranslationTerminal Terminal,
    int Attempts,
    long ElapsedMs,
    OnlineTranslationErrorClass ErrorClass,
    string Engine)
{
    public int? StatusCode { get; init; }
    public OnlineTranslationRetryDisposition RetryDisposition { get; init; }
    /// <summary>
    /// This is "unknown" when no provider family is set, and the sub-batch counts default to zero.
    /// </summary>
    public string ProviderFamily { get; init; } = "unknown";
    public string? ProviderErrorCode { get; init; }
    public string? ProviderErrorType { get; init; }
    public DateTimeOffset? RetryAtUtc { get; init; }
    public int SubBatchTotal { get; init; }
    public int SubBatchFailed { get; init; }
}
