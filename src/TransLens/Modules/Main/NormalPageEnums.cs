/*
 * The enumerations of the normal-page frame pipeline: takeover and arbitration results, UI command
 * and commit kinds, per-item translation outcomes and diagnostic tags, source-consistency verdicts,
 * observation status and the scroll tracker's states.
 */
namespace TransLens.Modules.Main;

/// <summary>整帧接管准备的结果。</summary>
internal enum NormalPageTakeoverStatus
{
    /// <summary>计划已就绪且有待翻译的内容。</summary>
    Ready,
    /// <summary>计划完整但没有任何需要翻译的内容。</summary>
    Empty,
    /// <summary>当前工作无法整帧接管，回退到旧的句子重排路径。</summary>
    Unavailable,
    /// <summary>观测已被更新的工作取代。</summary>
    Stale,
}

/// <summary>显示仲裁器对候选显示的裁决。</summary>
internal enum NormalPageDisplayArbitration
{
    /// <summary>发布候选显示。</summary>
    Publish,
    /// <summary>候选与当前显示等价，跳过。</summary>
    SkipEquivalent,
    /// <summary>候选质量低于当前显示，拒绝降级。</summary>
    RejectDowngrade,
}

/// <summary>模块排入 UI 队列的命令种类。</summary>
internal enum NormalPageUiCommandKind
{
    /// <summary>作废并隐藏当前显示。</summary>
    Invalidate,
    /// <summary>发布一帧翻译结果。</summary>
    Publish,
    /// <summary>过滤掉局部已过期的文本框。</summary>
    FilterStale,
}

/// <summary>一次 UI 排空折叠得到的提交种类。</summary>
internal enum NormalPageUiCommitKind
{
    /// <summary>无需任何 UI 动作。</summary>
    None,
    /// <summary>隐藏（或清空）覆盖层。</summary>
    Hide,
    /// <summary>显示新的翻译结果。</summary>
    Publish,
    /// <summary>从当前显示中移除过期文本框。</summary>
    FilterStale,
}

/// <summary>一个分组或单框翻译的结果品质。</summary>
internal enum NormalPageTranslationOutcome
{
    /// <summary>完整译文。</summary>
    Translated,
    /// <summary>部分单元回退为原文。</summary>
    UnitFallback,
    /// <summary>整体回退为原文。</summary>
    OriginalFallback,
}

/// <summary>诊断日志中译文的来源。</summary>
internal enum NormalPageTranslationOrigin
{
    /// <summary>缓存命中。</summary>
    CacheExact,
    /// <summary>识别结果已带的译文。</summary>
    ExistingTranslation,
    /// <summary>翻译器本次返回。</summary>
    TranslatorReturn,
    /// <summary>译文被拒后回退为原文。</summary>
    RejectedFallbackExact,
}

/// <summary>诊断日志中条目所处的阶段。</summary>
internal enum NormalPageItemStage
{
    /// <summary>翻译器返回。</summary>
    TranslatorReturn,
    /// <summary>分组重排合成。</summary>
    GroupCompose,
    /// <summary>从缓存取得。</summary>
    Cached,
    /// <summary>被输出守卫拒绝。</summary>
    Rejected,
}

/// <summary>诊断日志中的新鲜度状态。</summary>
internal enum NormalPageFreshnessDiagnosticState
{
    /// <summary>不适用。</summary>
    NotApplicable,
}

/// <summary>诊断日志中输出守卫的评估结果。</summary>
internal enum NormalPageGuardEvaluation
{
    /// <summary>通过。</summary>
    Passed,
    /// <summary>未通过。</summary>
    Failed,
    /// <summary>未评估。</summary>
    NotEvaluated,
}

/// <summary>源一致性检查的结论。</summary>
internal enum NormalPageSourceConsistencyStatus
{
    /// <summary>识别结果与最新帧一致，可以使用。</summary>
    Consistent,
    /// <summary>证据不足，应对最新帧重新识别。</summary>
    RetryLatestFrame,
    /// <summary>识别结果不可用。</summary>
    Rejected,
}

/// <summary>源一致性检查结论的原因。</summary>
internal enum NormalPageSourceConsistencyReason
{
    /// <summary>无（一致）。</summary>
    None,
    /// <summary>租约或证明已失效。</summary>
    InvalidLease,
    /// <summary>帧尺寸改变。</summary>
    FrameSizeChanged,
    /// <summary>已识别文本下的结构改变。</summary>
    OccupiedStructureChanged,
    /// <summary>整帧场景改变。</summary>
    SceneChanged,
    /// <summary>可信的纵向滚动。</summary>
    TrustedVerticalMotion,
    /// <summary>运动不明确。</summary>
    AmbiguousMotion,
    /// <summary>运动证据不足。</summary>
    InsufficientMotionEvidence,
}

/// <summary>帧观测的状态；除 Succeeded 外都要求重新识别。</summary>
internal enum NormalPageFrameObservationStatus
{
    /// <summary>观测成功。</summary>
    Succeeded,
    /// <summary>模块拒绝了观测：租约已失效，或较新的帧改动了占用块。</summary>
    Rejected,
}

/// <summary>滚动跟踪器的状态。</summary>
internal enum NormalPageScrollMotionState
{
    /// <summary>页面静止。</summary>
    Stable,
    /// <summary>正在滚动。</summary>
    Scrolling,
    /// <summary>滚动停止，等待静置期结束。</summary>
    Settling,
}

/// <summary>滚动跟踪器的识别许可状态。</summary>
internal enum NormalPageScrollRecognitionPermitState
{
    /// <summary>没有待发的识别请求。</summary>
    None,
    /// <summary>有一个待发的识别请求。</summary>
    Pending,
    /// <summary>识别许可已发出，正在识别。</summary>
    InFlight,
}
