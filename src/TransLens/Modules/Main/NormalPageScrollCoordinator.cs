/*
 * Feeds each accepted capture frame of a normal page into the scroll motion tracker: it estimates
 * the vertical shift against the previous frame's features, tells the tracker whether that is
 * trusted scrolling, and releases the tracker's recognition permits for publication leases.
 */
namespace TransLens.Modules.Main;

/// <summary>
/// 正常页滚动协调器：持有一个滚动跟踪器与上一帧的纵向特征。
/// </summary>
/// <param name="settleMilliseconds">滚动停止后的静置时长（毫秒）</param>
internal sealed class NormalPageScrollCoordinator(int settleMilliseconds)
{
    private readonly NormalPageScrollMotionTracker tracker = new(settleMilliseconds);
    private readonly object sync = new();
    private VerticalFrameFeatures? previousFeatures;
    private long previousSequence;

    /// <summary>
    /// 观测一帧已接受的捕获帧。与上一帧尺寸相同时估计纵向位移（掩码非空时只看掩码内的区域），
    /// 否则视为证据不足；乱序或重复的帧不更新上一帧特征。
    /// </summary>
    /// <param name="sourceSequence">源帧序列号</param>
    /// <param name="acceptedTimestamp">接受时间戳（毫秒）</param>
    /// <param name="features">本帧纵向特征</param>
    /// <param name="regionMask">估计器采样区域掩码；为空表示整帧</param>
    /// <returns>位移估计与跟踪器决策</returns>
    public NormalPageScrollObservation ObserveAcceptedFrame(
        long sourceSequence,
        long acceptedTimestamp,
        VerticalFrameFeatures features,
        ReadOnlySpan<bool> regionMask)
    {
        ArgumentNullException.ThrowIfNull(features);
        lock (sync)
        {
            var previous = previousFeatures;
            var comparable = previous is not null && sourceSequence > previousSequence &&
                previous.Width == features.Width && previous.Height == features.Height &&
                previous.StripCount == features.StripCount;
            var estimate = !comparable
                ? new VerticalFrameDisplacementEstimate(VerticalFrameDisplacementKind.InsufficientEvidence, 0, 0, 0, 0, 0, 0)
                : regionMask.IsEmpty
                    ? VerticalFrameDisplacementEstimator.Estimate(previous!, features)
                    : VerticalFrameDisplacementEstimator.EstimateOccupiedRegions(previous!, features, regionMask);
            if (previous is null || sourceSequence > previousSequence)
            {
                previousFeatures = features;
                previousSequence = sourceSequence;
            }

            var decision = tracker.ObserveFrame(
                sourceSequence,
                acceptedTimestamp,
                features.Width,
                features.Height,
                NormalPageVerticalMotionPolicy.IsTrustedVerticalMotion(estimate),
                estimate.VerticalDisplacement);
            return new NormalPageScrollObservation(estimate, decision);
        }
    }

    /// <summary>完成一次识别许可。</summary>
    public bool TryCompleteRecognition(NormalPageScrollRecognitionLease lease)
        => tracker.TryCompleteRecognition(lease);

    /// <summary>放弃一次识别许可。</summary>
    public bool TryAbandonRecognition(NormalPageScrollRecognitionLease lease)
        => tracker.TryAbandonRecognition(lease);
}
