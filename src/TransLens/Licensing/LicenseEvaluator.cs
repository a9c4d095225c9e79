/*
 * Turns a stored licence state into a LicenseStatus by running checks in a fixed order and
 * returning at the first one that fails. IsUsable then counts only Activated and NeedsRefresh as
 * usable, and the signature, fingerprint and expiry rules come from LicenseToken.
 */
using System;

namespace TransLens.Licensing;

/// <summary>
/// 授权状态计算。依次检查：未激活 → 验签 → 指纹 → 时钟回拨 → 过期 → 需续期。
/// 时钟回拨容差固定为 24 小时。
/// </summary>
public static class LicenseEvaluator
{
    /// <summary>时钟回拨容差（秒）。</summary>
    public const long ClockSkewToleranceSeconds = 86400L;

    /// <summary>核心判定函数。</summary>
    /// <param name="state">持久化状态；<c>null</c> 或无 token 视为未激活。</param>
    /// <param name="publicKeySpki">验签公钥（参数化便于测试换钥）。</param>
    /// <param name="fingerprint">本机指纹的计算委托（仅在验签通过后才会被调用）。</param>
    /// <param name="now">当前 UTC。</param>
    public static LicenseStatus Compute(LicenseState? state, string publicKeySpki, Func<string> fingerprint, DateTimeOffset now)
    {
        if (state is null || string.IsNullOrEmpty(state.Token))
        {
            return LicenseStatus.NotActivated;
        }

        var token = LicenseToken.TryVerify(state.Token, publicKeySpki);
        if (token is null)
        {
            return LicenseStatus.NotActivated;
        }

        // The fingerprint delegate runs only after the signature passes, so a token that fails
        // verification never costs a fingerprint computation.
        if (!token.MatchesFingerprint(fingerprint()))
        {
            return LicenseStatus.Invalid;
        }

        var nowSeconds = now.ToUnixTimeSeconds();
        // The baseline is the later of the token's issue time and the last recorded check. For
        // example, with baseline 1,000,000 and now 900,000, 900,000 + 86,400 = 986,400 < 1,000,000
        // gives ClockRollback, while now 920,000 gives 1,006,400 and passes.
        var baseline = Math.Max(token.IssuedAt, state.LastCheckUtc?.ToUnixTimeSeconds() ?? 0L);
        if (nowSeconds + ClockSkewToleranceSeconds < baseline)
        {
            return LicenseStatus.ClockRollback;
        }

        if (token.IsHardExpired(now))
        {
            return LicenseStatus.Expired;
        }

        if (token.NeedsRefresh(now))
        {
            return LicenseStatus.NeedsRefresh;
        }

        return LicenseStatus.Activated;
    }

    /// <summary>授权是否可用（已激活或待续期）。</summary>
    public static bool IsUsable(LicenseStatus status)
        => status == LicenseStatus.Activated || status == LicenseStatus.NeedsRefresh;
}
