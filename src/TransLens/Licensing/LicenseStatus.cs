/*
 * The states the licence code reports: the evaluated licence status, the runtime capability
 * verdict and the local key-format check.
 */
namespace TransLens.Licensing;

/// <summary>许可证的评估结果（<see cref="LicenseEvaluator.Compute"/>）。</summary>
public enum LicenseStatus
{
    /// <summary>没有可验签的 token。</summary>
    NotActivated,
    /// <summary>已激活。</summary>
    Activated,
    /// <summary>已激活，但已到续期时间。</summary>
    NeedsRefresh,
    /// <summary>token 已硬过期。</summary>
    Expired,
    /// <summary>token 颁给了另一台机器。</summary>
    Invalid,
    /// <summary>系统时间早于上次校验时间超过容差。</summary>
    ClockRollback,
}

/// <summary>运行时能力门的判定（<see cref="CapabilityGate.Check"/>）。</summary>
internal enum CapabilityVerdict
{
    /// <summary>没有启动时的授权快照。</summary>
    NotLicensed,
    /// <summary>快照里的 token 验签失败或指纹不符。</summary>
    TamperSuspected,
    /// <summary>token 在运行中过期，联网续期即可恢复。</summary>
    Recoverable,
    /// <summary>可以使用。</summary>
    Ok,
}

/// <summary>授权码的本地格式检查结果（<see cref="LicenseKeyFormat.Validate"/>）。</summary>
public enum LicenseKeyFormatStatus
{
    /// <summary>没有输入。</summary>
    Empty,
    /// <summary>含有字母表以外的字符。</summary>
    InvalidCharacter,
    /// <summary>短于最小长度。</summary>
    TooShort,
    /// <summary>校验位不符。</summary>
    ChecksumMismatch,
    /// <summary>格式正确（是否有效由服务器决定）。</summary>
    Valid,
}
