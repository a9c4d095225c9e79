/*
 * What the app does after an online translation failed: the action OnlineTranslationFailurePolicy
 * decides, that the recovery coordinator schedules and the UI state shows.
 */
namespace TransLens.Modules.Main;

/// <summary>在线翻译失败后的恢复动作。</summary>
internal enum OnlineTranslationRecoveryAction
{
    /// <summary>无需恢复。</summary>
    None,
    /// <summary>需要用户处理账户（余额、欠费、限额）。</summary>
    UserAccountAction,
    /// <summary>需要用户处理密钥或模型权限。</summary>
    UserCredentialAction,
    /// <summary>暂时性故障，冷却后重试。</summary>
    RetryTransient,
    /// <summary>网络异常，请检查网络。</summary>
    CheckNetwork,
    /// <summary>内容被拒，回退为原文。</summary>
    ContentFallback,
    /// <summary>服务商以未知原因拒绝。</summary>
    UnknownProviderRejection,
    /// <summary>持续失败。</summary>
    PersistentFailure,
    /// <summary>先重试，再回退。</summary>
    RetryThenFallback,
    /// <summary>熔断后重试。</summary>
    CircuitRetry,
    /// <summary>不再恢复。</summary>
    NoRecovery,
}
