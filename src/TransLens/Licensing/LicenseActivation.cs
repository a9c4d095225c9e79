using System;

namespace TransLens.Licensing;

/// <summary>
/// 授权激活 / 续期的结果。ViewModel 用它来更新 UI 文案并决定下一步。
/// </summary>
public enum LicenseFlowOutcome
{
    /// <summary>成功：已激活（联网验证并绑定本机）。</summary>
    Success,
    /// <summary>授权码无效。</summary>
    InvalidKey,
    /// <summary>达到安装上限。</summary>
    SeatsFull,
    /// <summary>请求过于频繁。</summary>
    RateLimited,
    /// <summary>网络失败：联网没成功。</summary>
    NetworkError,
    /// <summary>服务端异常。</summary>
    ServerError,
    /// <summary>授权服务器未配置。</summary>
    NotConfigured,
    /// <summary>token 验签失败。</summary>
    BadToken,
    /// <summary>token 颁给的机器与本机不一致。</summary>
    FingerprintMismatch,
    /// <summary>激活时无法算出本机指纹。</summary>
    FingerprintUnavailable,
}

/// <summary>
/// <paramref name="NewState"/>：成功时带回新的 state，由 <see cref="LicenseService"/>
/// 持久化并重新评估；失败时为 null，旧授权保持不变。
/// </summary>
public sealed record LicenseFlowResult(
    LicenseFlowOutcome Outcome,
    LicenseState? NewState = null,
    string? Message = null)
{
    /// <summary>布尔别名。</summary>
    public bool IsSuccess => Outcome == LicenseFlowOutcome.Success;
}

/// <summary>
/// 把授权服务器的响应转换成一个 <see cref="LicenseFlowResult"/>
/// （在这里才进行 token 验签 + 指纹匹配，以区分 bad_token / fingerprint_mismatch）。
/// 纯逻辑、不碰 UI，方便测试。
/// </summary>
public static class LicenseActivation
{
    /// <param name="key">授权码（写入 state.key）。</param>
    /// <param name="fingerprint">本机指纹。</param>
    /// <param name="publicKeySpki">验签公钥。</param>
    /// <param name="now">本次 UTC 时间，用作 <see cref="LicenseState.LastCheckUtc"/>（时钟回拨检测基线）。</param>
    public static LicenseFlowResult FromApiResult(
        LicenseApiResult api, string key, string fingerprint, string publicKeySpki, DateTimeOffset now)
    {
        // Only the failure outcomes return early and keep the server message. Success, and any
        // outcome not listed, falls through to token checks, and no new state is produced without
        // them.
        switch (api.Outcome)
        {
            case LicenseApiOutcome.SeatsFull: return new(LicenseFlowOutcome.SeatsFull, Message: api.Message);
            case LicenseApiOutcome.Invalid: return new(LicenseFlowOutcome.InvalidKey, Message: api.Message);
            case LicenseApiOutcome.RateLimited: return new(LicenseFlowOutcome.RateLimited, Message: api.Message);
            case LicenseApiOutcome.NotConfigured: return new(LicenseFlowOutcome.NotConfigured, Message: api.Message);
            case LicenseApiOutcome.NetworkError: return new(LicenseFlowOutcome.NetworkError, Message: api.Message);
            case LicenseApiOutcome.ServerError: return new(LicenseFlowOutcome.ServerError, Message: api.Message);
        }

        // The signature is checked here rather than in the HTTP client, so a token that arrives
        // but fails verification shows as BadToken, not as a network or server error.
        var token = LicenseToken.TryVerify(api.Token, publicKeySpki);
        if (token is null)
            return new(LicenseFlowOutcome.BadToken);

        // An empty fingerprint is reported as a mismatch even if the token would match, so a state
        // is never bound to an empty machine id.
        if (string.IsNullOrEmpty(fingerprint) || !token.MatchesFingerprint(fingerprint))
            return new(LicenseFlowOutcome.FingerprintMismatch);

        // LastCheckUtc becomes the clock-rollback baseline; the evaluator rejects later clocks
        // that are more than 24 hours behind it.
        var state = new LicenseState
        {
            Key = key,
            Token = api.Token!,
            Fingerprint = fingerprint,
            LastCheckUtc = now,
        };
        // The state is only returned, not saved; the caller persists it.
        return new(LicenseFlowOutcome.Success, state);
    }
}
