/*
 * Reports the current license status from LicenseService.Instance as a non-fatal row with category
 * Normal. Activated and NeedsRefresh pass, and every other status, including ones not listed, is a
 * Warn with its own detail text. An exception while reading the status also yields a Warn, so this
 * check never disables the wizard's Continue button.
 */
using TransLens.EnvCheck;
using TransLens.Licensing;

namespace TransLens.Modules.EnvCheck;

/// <summary>
/// 授权状态环境检测项：直接暴露当前许可证状态。
///
/// 授权未成立是非致命结果——“只是未激活 / 软警告”，
/// 不阻断启动。依赖<see cref="LicenseService.Instance"/>；
/// 读取失败则降级为 Warn。
/// </summary>
public sealed class LicenseDetector : TransLens.EnvCheck.IEnvironmentDetector
{
    public string Id => "license";

    /// <inheritdoc/>
    public ValueTask<TransLens.EnvCheck.EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var status = LicenseService.Instance.Status;
            // NeedsRefresh counts as Pass; only its detail text suggests going online to recheck.
            var (level, detail) = status switch
            {
                LicenseStatus.Activated           => (TransLens.EnvCheck.EnvCheckStatus.Pass, "已激活。"),
                LicenseStatus.NeedsRefresh        => (TransLens.EnvCheck.EnvCheckStatus.Pass, "已激活（建议尽快联网复核）。"),
                LicenseStatus.NotActivated        => (TransLens.EnvCheck.EnvCheckStatus.Warn, "未激活，部分功能受限。"),
                LicenseStatus.Expired             => (TransLens.EnvCheck.EnvCheckStatus.Warn, "授权已过期，需联网复核。"),
                LicenseStatus.Invalid             => (TransLens.EnvCheck.EnvCheckStatus.Warn, "授权无效（可能绑定其它设备或异常）。"),
                LicenseStatus.ClockRollback       => (TransLens.EnvCheck.EnvCheckStatus.Warn, "检测到系统时间异常，需联网复核。"),
                _                                  => (TransLens.EnvCheck.EnvCheckStatus.Warn, "未知授权状态。"),
            };
            // 授权未成立 → 非致命软警告；显式 IsFatal: false。
            return ValueTask.FromResult(new TransLens.EnvCheck.EnvCheckResult(Id, "授权状态", level, TransLens.EnvCheck.EnvCheckCategory.Normal, detail, IsFatal: false));
        }
        catch (Exception)
        {
            // Any failure while reading the status degrades to Warn instead of propagating to the
            // check service.
            return ValueTask.FromResult(new TransLens.EnvCheck.EnvCheckResult(Id, "授权状态", TransLens.EnvCheck.EnvCheckStatus.Warn, TransLens.EnvCheck.EnvCheckCategory.Normal, "无法读取授权状态。", IsFatal: false));
        }
    }
}
