/*
 * Decides whether recognition results taken from an earlier frame may still be applied to the
 * newest accepted frame. Work passes through a chain of tokens: an accepted frame, a recognition
 * lease, a proof holding a copy of the occupied-block mask, and a single-use commit lease. Every
 * token records its coordinator and the generation at the time it was made, so Reset invalidates
 * all of them at once. The needed order is TryAcceptFrame, TryBeginRecognition,
 * CompleteRecognition, TryCreateCommitLease, then TryCommit. Under one lock, each later stage
 * re-runs EvaluateLocked against whatever frame is latest at that moment, comparing size,
 * per-block structure signatures and estimated vertical displacement.
 */
using TransLens;

namespace TransLens.Modules.Main;

/// <summary>
/// 正常页源帧的一致性协调器。
/// </summary>
internal sealed class NormalPageSourceConsistencyCoordinator
{
    /// <summary>
    /// 整帧结构替换的变化块占比阈值（百分比）。
    /// </summary>
    private const int WholeFrameReplacementPercent = 75;

    /// <summary>
    /// 帧位移估计。
    /// </summary>
    private readonly Func<VerticalFrameFeatures, VerticalFrameFeatures, VerticalFrameDisplacementEstimate> estimateDisplacement;

    /// <summary>
    /// 协调器当前代次。
    /// </summary>
    private long generation;

    /// <summary>
    /// 最新接受的源帧。
    /// </summary>
    private NormalPageSourceFrame? latestFrame;

    /// <summary>
    /// 默认一致性协调器。初始化默认的纵向帧位移估计器。
    /// </summary>
    public NormalPageSourceConsistencyCoordinator() : this(
        (source, latest) => VerticalFrameDisplacementEstimator.Estimate(source, latest))
    { }

    /// <summary>
    /// 用于线程安全控制的锁。
    /// </summary>
    private readonly object sync = new();

    /// <summary>
    /// 使用指定的帧位移估计构建协调器。
    /// </summary>
    /// <param name="estimateDisplacement">帧位移估计</param>
    internal NormalPageSourceConsistencyCoordinator(
        Func<VerticalFrameFeatures, VerticalFrameFeatures, VerticalFrameDisplacementEstimate> estimateDisplacement)
    {
        // The internal constructor lets another displacement estimator replace
        // VerticalFrameDisplacementEstimator.Estimate. A null delegate is refused here, so
        // EvaluateLocked can call the delegate without checking it.
        ArgumentNullException.ThrowIfNull(estimateDisplacement);
        this.estimateDisplacement = estimateDisplacement;
    }

    /// <summary>
    /// 尝试接受一个新的源帧。
    /// </summary>
    /// <param name="sourceSequence">源帧序列号</param>
    /// <param name="verticalFeatures">纵向特征</param>
    /// <param name="structureSignature">结构签名</param>
    /// <param name="frame">源帧</param>
    /// <returns>是否成功</returns>
    /// <exception cref="ArgumentOutOfRangeException">序列号非正</exception>
    /// <exception cref="ArgumentException">结构签名为空</exception>
    public bool TryAcceptFrame(
        long sourceSequence,
        VerticalFrameFeatures verticalFeatures,
        ReadOnlySpan<long> structureSignature,
        out NormalPageSourceFrame? frame)
    {
        ArgumentNullException.ThrowIfNull(verticalFeatures);
        // Argument checks run before the lock is taken. Bad input throws rather than returning
        // false, so false from this method always means a stale sequence.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceSequence);
        if (structureSignature.IsEmpty)
            throw new ArgumentException(
                "The structure signature cannot be empty.",
                nameof(structureSignature));

        lock (sync)
        {
            // Sequences must strictly increase. After 5 is accepted, a frame numbered 5 or 4
            // returns false and latestFrame stays unchanged. After Reset, latestFrame is null, so
            // any positive sequence, even 1, is accepted again.
            if (latestFrame is not null &&
                sourceSequence <= latestFrame.SourceSequence)
            {
                frame = null;
                return false;
            }

            // The frame is stamped with the current generation and copies the signature. The
            // caller's span may be reused once this returns.
            frame = new NormalPageSourceFrame(
                this,
                generation,
                sourceSequence,
                verticalFeatures,
                structureSignature);
            // Replacing latestFrame stops older frames from starting recognition. Leases and
            // proofs already issued for them stay valid, but they are now evaluated against this
            // newer frame.
            latestFrame = frame;
            return true;
        }
    }

    /// <summary>
    /// 尝试为源帧开始识别。
    /// </summary>
    /// <param name="sourceFrame">源帧</param>
    /// <param name="lease">识别租约</param>
    /// <returns>是否成功</returns>
    public bool TryBeginRecognition(
        NormalPageSourceFrame sourceFrame,
        out NormalPageRecognitionSourceLease? lease)
    {
        ArgumentNullException.ThrowIfNull(sourceFrame);

        lock (sync)
        {
            // Only this coordinator's frame from the current generation that is still the latest
            // can start recognition. Accepting any newer frame makes an older one return false
            // here.
            if (!IsCurrentFrameLocked(sourceFrame))
            {
                lease = null;
                return false;
            }

            // The lease keeps the frame it was started on. Frames accepted later do not invalidate
            // it; they only change what CompleteRecognition compares against.
            lease = new NormalPageRecognitionSourceLease(
                this,
                generation,
                sourceFrame);
            return true;
        }
    }

    /// <summary>
    /// 完成识别并评估一致性。
    /// </summary>
    /// <param name="recognitionLease">识别租约</param>
    /// <param name="occupiedBlocks">已占用块掩码</param>
    /// <param name="sourceProof">源证明</param>
    /// <returns>一致性决策</returns>
    public NormalPageSourceConsistencyDecision CompleteRecognition(
        NormalPageRecognitionSourceLease recognitionLease,
        ReadOnlySpan<bool> occupiedBlocks,
        out NormalPageSourceProof? sourceProof)
        => CompleteRecognition(recognitionLease, occupiedBlocks, false, out sourceProof);

    /// <summary>
    /// With allowNonDisplacingChanges true, the occupied-block structure check is skipped, and
    /// local, mixed or unproven motion counts as consistent. The shorter overload passes false.
    /// </summary>
    public NormalPageSourceConsistencyDecision CompleteRecognition(
        NormalPageRecognitionSourceLease recognitionLease,
        ReadOnlySpan<bool> occupiedBlocks,
        bool allowNonDisplacingChanges,
        out NormalPageSourceProof? sourceProof)
    {
        ArgumentNullException.ThrowIfNull(recognitionLease);

        lock (sync)
        {
            // A lease from another coordinator, an older generation, or one already completed
            // gives InvalidLease without throwing. This check runs before the mask is looked at.
            if (!IsRecognitionLeaseUsableLocked(recognitionLease))
            {
                sourceProof = null;
                return Rejected(
                    NormalPageSourceConsistencyReason.InvalidLease);
            }
            // A wrong mask length throws, and it does so before Completed is set. The lease can
            // therefore be completed again with a correct mask.
            if (occupiedBlocks.Length !=
                recognitionLease.SourceFrame.StructureSignature.Length)
                throw new ArgumentException(
                    "The occupied-block mask must match the structure signature.",
                    nameof(occupiedBlocks));

            // The lease is marked completed before evaluation, so it is single-use even when the
            // decision is Retry or Rejected. A fresh recognition must then be started on the
            // latest frame.
            recognitionLease.Completed = true;
            // The mask is copied once so the same values feed both the evaluation and the proof.
            // Later changes to the caller's buffer have no effect.
            var occupiedSnapshot = occupiedBlocks.ToArray();
            var decision = EvaluateLocked(
                recognitionLease.SourceFrame,
                occupiedSnapshot,
                allowNonDisplacingChanges);
            if (decision.Status != NormalPageSourceConsistencyStatus.Consistent)
            {
                sourceProof = null;
                return decision;
            }

            // A proof is made only for a Consistent decision and is stamped with the current
            // generation. Later stages rely on this copied mask, not on the caller's.
            sourceProof = new NormalPageSourceProof(
                this,
                generation,
                recognitionLease.SourceFrame,
                occupiedSnapshot);
            return decision;
        }
    }

    /// <summary>
    /// 检查源证明是否可用。
    /// </summary>
    /// <param name="sourceProof">源证明</param>
    /// <returns>一致性决策</returns>
    public NormalPageSourceConsistencyDecision CanUse(
        NormalPageSourceProof sourceProof)
        => CanUse(sourceProof, false);

    /// <summary>
    /// The proof is not consumed, so this can be called any number of times. Each call re-evaluates
    /// against the current latest frame and can give a different answer after new frames arrive.
    /// </summary>
    public NormalPageSourceConsistencyDecision CanUse(
        NormalPageSourceProof sourceProof,
        bool allowNonDisplacingChanges)
    {
        ArgumentNullException.ThrowIfNull(sourceProof);

        lock (sync)
        {
            // Accepting new frames does not invalidate a proof; only Reset or a proof from another
            // coordinator does. Staleness relative to newer frames is judged by EvaluateLocked.
            if (!IsSourceProofUsableLocked(sourceProof))
                return Rejected(
                    NormalPageSourceConsistencyReason.InvalidLease);
            return EvaluateLocked(
                sourceProof.SourceFrame,
                sourceProof.OccupiedBlocks,
                allowNonDisplacingChanges);
        }
    }

    /// <summary>
    /// 尝试创建提交租约。
    /// </summary>
    /// <param name="sourceProof">源证明</param>
    /// <param name="commitLease">提交租约</param>
    /// <returns>一致性决策</returns>
    public NormalPageSourceConsistencyDecision TryCreateCommitLease(
        NormalPageSourceProof sourceProof,
        out NormalPageSourceCommitLease? commitLease)
        => TryCreateCommitLease(sourceProof, false, out commitLease);

    /// <summary>
    /// The flag is stored in the commit lease, and TryCommit reuses it. The mode chosen here
    /// therefore governs the final check.
    /// </summary>
    public NormalPageSourceConsistencyDecision TryCreateCommitLease(
        NormalPageSourceProof sourceProof,
        bool allowNonDisplacingChanges,
        out NormalPageSourceCommitLease? commitLease)
    {
        ArgumentNullException.ThrowIfNull(sourceProof);

        lock (sync)
        {
            if (!IsSourceProofUsableLocked(sourceProof))
            {
                commitLease = null;
                return Rejected(
                    NormalPageSourceConsistencyReason.InvalidLease);
            }

            // The check is repeated because a newer frame may have been accepted since the proof
            // was made. A proof that was Consistent earlier can now be Rejected or Retry.
            var decision = EvaluateLocked(
                sourceProof.SourceFrame,
                sourceProof.OccupiedBlocks,
                allowNonDisplacingChanges);
            if (decision.Status != NormalPageSourceConsistencyStatus.Consistent)
            {
                commitLease = null;
                return decision;
            }

            commitLease = new NormalPageSourceCommitLease(
                this,
                generation,
                sourceProof,
                allowNonDisplacingChanges);
            return decision;
        }
    }

    /// <summary>
    /// 尝试提交内容。
    /// </summary>
    /// <param name="commitLease">提交租约</param>
    /// <param name="commit">提交回调</param>
    /// <param name="applied">是否已应用</param>
    /// <returns>一致性决策</returns>
    public NormalPageSourceConsistencyDecision TryCommit(
        NormalPageSourceCommitLease commitLease,
        Func<bool> commit,
        out bool applied)
    {
        ArgumentNullException.ThrowIfNull(commitLease);
        ArgumentNullException.ThrowIfNull(commit);

        lock (sync)
        {
            // Usability requires the lease and its proof to both match this coordinator and
            // generation, and the lease must not be consumed.
            if (!IsCommitLeaseUsableLocked(commitLease))
            {
                applied = false;
                return Rejected(
                    NormalPageSourceConsistencyReason.InvalidLease);
            }

            // The lease is consumed before evaluation, so a Retry, a Rejected decision, or an
            // exception from the callback leaves it unusable. The caller must create a new commit
            // lease.
            commitLease.Consumed = true;
            var decision = EvaluateLocked(
                commitLease.SourceProof.SourceFrame,
                commitLease.SourceProof.OccupiedBlocks,
                commitLease.AllowNonDisplacingChanges);
            if (decision.Status != NormalPageSourceConsistencyStatus.Consistent)
            {
                applied = false;
                return decision;
            }

            // The callback runs while the lock is held, so no frame can be accepted and no Reset
            // can happen between the final evaluation and the apply. The decision stays Consistent
            // even when the callback returns false; applied carries that result.
            applied = commit();
            return decision;
        }
    }

    /// <summary>
    /// 重置协调器。
    /// </summary>
    public void Reset()
    {
        lock (sync)
        {
            // The generation bump invalidates every outstanding frame, lease, proof and commit
            // lease. The checked arithmetic throws OverflowException instead of wrapping back to
            // an earlier generation.
            generation = checked(generation + 1);
            // With latestFrame null, EvaluateLocked rejects until a new frame is accepted.
            latestFrame = null;
        }
    }

    /// <summary>
    /// 核心一致性评估逻辑。
    /// </summary>
    /// <param name="sourceFrame">源帧</param>
    /// <param name="occupiedBlocks">已占用块掩码</param>
    /// <returns>一致性决策</returns>
    private NormalPageSourceConsistencyDecision EvaluateLocked(
        NormalPageSourceFrame sourceFrame,
        ReadOnlySpan<bool> occupiedBlocks,
        bool allowNonDisplacingChanges = false)
    {
        // A missing latest frame, a foreign frame or an older generation all map to InvalidLease,
        // the same reason the usability checks use.
        var latest = latestFrame;
        if (latest is null ||
            !ReferenceEquals(sourceFrame.Owner, this) ||
            sourceFrame.Generation != generation)
            return Rejected(
                NormalPageSourceConsistencyReason.InvalidLease);

        var sourceFeatures = sourceFrame.VerticalFeatures;
        var latestFeatures = latest.VerticalFeatures;
        // A change in width, height or strip count rejects outright. Signatures and motion are not
        // compared across frames of different shape.
        if (sourceFeatures.Width != latestFeatures.Width ||
            sourceFeatures.Height != latestFeatures.Height ||
            sourceFeatures.StripCount != latestFeatures.StripCount)
            return Rejected(
                NormalPageSourceConsistencyReason.FrameSizeChanged);

        // In strict mode, any occupied block whose signature differs rejects before the same-frame
        // shortcut. When the source is the latest frame, the signatures are identical and this
        // passes.
        if (!allowNonDisplacingChanges &&
            HasAnyOccupiedStructureChange(
                sourceFrame.StructureSignature,
                latest.StructureSignature,
                occupiedBlocks))
            return Rejected(
                NormalPageSourceConsistencyReason.OccupiedStructureChanged);

        // When recognition ran on the latest frame itself, no motion estimate is needed.
        if (ReferenceEquals(sourceFrame, latest))
            return Consistent();

        // The whole-frame replacement flag is computed once, because both the no-signal branch and
        // the estimate branch use it.
        bool wholeFrameStructureReplacement =
            HasWholeFrameStructureReplacement(
                sourceFrame.StructureSignature,
                latest.StructureSignature);

        // When either frame has no gradient signal, motion cannot be estimated. A replaced scene
        // rejects; otherwise strict mode asks for a retry on the latest frame, and permissive mode
        // accepts.
        if (!HasUsableVerticalSignal(sourceFeatures) ||
            !HasUsableVerticalSignal(latestFeatures))
        {
            if (wholeFrameStructureReplacement)
                return Rejected(
                    NormalPageSourceConsistencyReason.SceneChanged);

            if (!allowNonDisplacingChanges)
                return Retry(
                    NormalPageSourceConsistencyReason
                        .InsufficientMotionEvidence);

            return Consistent();
        }

        // The estimate goes from the source frame to the latest frame. Its Kind and
        // VerticalDisplacement drive the checks below.
        var estimate = estimateDisplacement(sourceFeatures, latestFeatures);
        // A replaced scene rejects unless the estimate shows real scrolling. With 8 of 10 blocks
        // changed, RigidAlignment with displacement 0 gives SceneChanged. With displacement 3, it
        // falls through and is rejected below as TrustedVerticalMotion.
        if (wholeFrameStructureReplacement &&
            estimate.Kind != VerticalFrameDisplacementKind.VerticalMotionOnly &&
            (estimate.Kind != VerticalFrameDisplacementKind.RigidAlignment ||
             estimate.VerticalDisplacement == 0))
            return Rejected(
                NormalPageSourceConsistencyReason.SceneChanged);

        // Permissive mode lets NormalPageVerticalMotionPolicy.Assess weigh the estimate with the
        // occupied mask. Strict mode keeps the raw estimate and passes IsTrustedVerticalMotion's
        // result with a false flag.
        NormalPageVerticalMotionAssessment motion =
            allowNonDisplacingChanges
                ? NormalPageVerticalMotionPolicy.Assess(
                    sourceFeatures,
                    latestFeatures,
                    estimate,
                    occupiedBlocks)
                : new NormalPageVerticalMotionAssessment(
                    estimate,
                    NormalPageVerticalMotionPolicy.IsTrustedVerticalMotion(
                        estimate),
                    false);
        // The ambiguity flag can only come from Assess in permissive mode, since the strict path
        // always passes false.
        if (motion.ShouldRejectAmbiguousSource)
            return Rejected(
                NormalPageSourceConsistencyReason.AmbiguousMotion);

        // Only rigid alignment with zero shift is consistent in both modes; any vertical shift
        // rejects. Local, mixed or insufficient evidence is accepted in permissive mode and
        // retried in strict mode. Unlisted kinds always retry.
        return motion.Estimate.Kind switch
        {
            VerticalFrameDisplacementKind.RigidAlignment
                when motion.Estimate.VerticalDisplacement == 0 => Consistent(),

            VerticalFrameDisplacementKind.RigidAlignment or
            VerticalFrameDisplacementKind.VerticalMotionOnly =>
                Rejected(
                    NormalPageSourceConsistencyReason.TrustedVerticalMotion),

            VerticalFrameDisplacementKind.LocalOrMixedMotion =>
                allowNonDisplacingChanges
                    ? Consistent()
                    : Retry(
                        NormalPageSourceConsistencyReason.AmbiguousMotion),

            VerticalFrameDisplacementKind.InsufficientEvidence =>
                allowNonDisplacingChanges
                    ? Consistent()
                    : Retry(
                        NormalPageSourceConsistencyReason
                            .InsufficientMotionEvidence),

            _ =>
                Retry(
                    NormalPageSourceConsistencyReason.AmbiguousMotion)
        };
    }

    /// <summary>
    /// 检查帧是否为当前最新帧。
    /// </summary>
    /// <param name="frame">帧</param>
    /// <returns>是否当前</returns>
    private bool IsCurrentFrameLocked(NormalPageSourceFrame frame)
        => ReferenceEquals(frame.Owner, this) &&
           frame.Generation == generation &&
           ReferenceEquals(latestFrame, frame);

    /// <summary>
    /// 检查识别租约是否可用。
    /// </summary>
    /// <param name="lease">租约</param>
    /// <returns>是否可用</returns>
    private bool IsRecognitionLeaseUsableLocked(
        NormalPageRecognitionSourceLease lease)
        => ReferenceEquals(lease.Owner, this) &&
           lease.Generation == generation &&
           !lease.Completed;

    /// <summary>
    /// 检查源证明是否可用。
    /// </summary>
    /// <param name="sourceProof">证明</param>
    /// <returns>是否可用</returns>
    private bool IsSourceProofUsableLocked(
        NormalPageSourceProof sourceProof)
        => ReferenceEquals(sourceProof.Owner, this) &&
           sourceProof.Generation == generation;

    /// <summary>
    /// 检查提交租约是否可用。
    /// </summary>
    /// <param name="lease">租约</param>
    /// <returns>是否可用</returns>
    private bool IsCommitLeaseUsableLocked(
        NormalPageSourceCommitLease lease)
        => ReferenceEquals(lease.Owner, this) &&
           lease.Generation == generation &&
           IsSourceProofUsableLocked(lease.SourceProof) &&
           !lease.Consumed;

    /// <summary>
    /// 检查占用块是否发生了结构变化。
    /// </summary>
    /// <param name="source">源签名</param>
    /// <param name="latest">最新签名</param>
    /// <param name="occupiedBlocks">占用块掩码</param>
    /// <returns>是否发生变化</returns>
    private static bool HasAnyOccupiedStructureChange(
        ReadOnlySpan<long> source,
        ReadOnlySpan<long> latest,
        ReadOnlySpan<bool> occupiedBlocks)
    {
        // Empty or mismatched lengths count as a change. This makes the check reject
        // conservatively; a mismatch never lets it pass.
        if (source.Length == 0 ||
            source.Length != latest.Length ||
            source.Length != occupiedBlocks.Length)
            return true;

        for (var i = 0; i < occupiedBlocks.Length; i++)
        {
            // Only occupied blocks are compared. With mask [true, false], source [1, 2] and latest
            // [1, 9], the result is no change.
            if (occupiedBlocks[i] && source[i] != latest[i])
                return true;
        }

        return false;
    }

    /// <summary>
    /// 检查是否整帧结构被替换。
    /// </summary>
    /// <param name="source">源签名</param>
    /// <param name="latest">最新签名</param>
    /// <returns>是否被替换</returns>
    private static bool HasWholeFrameStructureReplacement(
        ReadOnlySpan<long> source,
        ReadOnlySpan<long> latest)
    {
        // Empty or mismatched signatures are treated as a full replacement.
        if (source.IsEmpty || source.Length != latest.Length)
            return true;

        var changedBlocks = 0;
        for (var i = 0; i < source.Length; i++)
        {
            if (source[i] != latest[i])
                changedBlocks++;
        }

        // The percentage test uses integers. With 10 blocks, 8 changed gives 800 >= 750, which is
        // a replacement, while 7 changed gives 700, which is not. With 4 blocks, 3 changed gives
        // 300 >= 300, which is a replacement.
        return changedBlocks * 100 >=
               source.Length * WholeFrameReplacementPercent;
    }

    /// <summary>
    /// 检查是否有可用的纵向信号。
    /// </summary>
    /// <param name="features">纵向特征</param>
    /// <returns>是否可用</returns>
    private static bool HasUsableVerticalSignal(
        VerticalFrameFeatures features)
    {
        // NaN and infinite values are skipped, and the loop returns as soon as the sum of squares
        // exceeds 1e-6. A single value of 0.001 gives exactly 1e-6 and fails, while 0.002 gives
        // 4e-6 and passes. An empty, all-zero or all-non-finite projection returns false.
        var gradientEnergy = 0d;
        foreach (var value in features.GradientProjection)
        {
            if (!double.IsFinite(value))
                continue;

            gradientEnergy += value * value;
            if (gradientEnergy > 0.000001d)
                return true;
        }

        return false;
    }

    /// <summary>
    /// 构建拒绝决策。
    /// </summary>
    /// <param name="reason">原因</param>
    /// <returns>决策</returns>
    private static NormalPageSourceConsistencyDecision Rejected(
        NormalPageSourceConsistencyReason reason)
        => new(NormalPageSourceConsistencyStatus.Rejected, reason);

    /// <summary>
    /// 构建一致决策。
    /// </summary>
    /// <returns>决策</returns>
    private static NormalPageSourceConsistencyDecision Consistent()
        => new(
            NormalPageSourceConsistencyStatus.Consistent,
            NormalPageSourceConsistencyReason.None);

    /// <summary>
    /// 构建重试决策。
    /// </summary>
    /// <param name="reason">原因</param>
    /// <returns>决策</returns>
    private static NormalPageSourceConsistencyDecision Retry(
        NormalPageSourceConsistencyReason reason)
        => new(
            NormalPageSourceConsistencyStatus.RetryLatestFrame,
            reason);
}

/// <summary>
/// 正常页源帧。
/// </summary>
internal sealed class NormalPageSourceFrame
{
    /// <summary>
    /// 结构签名数组。
    /// </summary>
    private readonly long[] structureSignature;

    /// <summary>
    /// 构建源帧。
    /// </summary>
    /// <param name="owner">所有者</param>
    /// <param name="generation">代次</param>
    /// <param name="sourceSequence">序列号</param>
    /// <param name="verticalFeatures">纵向特征</param>
    /// <param name="structureSignature">结构签名</param>
    internal NormalPageSourceFrame(
        NormalPageSourceConsistencyCoordinator owner,
        long generation,
        long sourceSequence,
        VerticalFrameFeatures verticalFeatures,
        ReadOnlySpan<long> structureSignature)
    {
        Owner = owner;
        Generation = generation;
        SourceSequence = sourceSequence;
        VerticalFeatures = verticalFeatures;
        // Copying the signature keeps the frame fixed even if the caller's buffer is later
        // overwritten.
        this.structureSignature = structureSignature.ToArray();
    }

    internal NormalPageSourceConsistencyCoordinator Owner { get; }
    internal long Generation { get; }
    public long SourceSequence { get; }
    internal VerticalFrameFeatures VerticalFeatures { get; }
    /// <summary>
    /// The stored array is exposed as a read-only span without another copy.
    /// </summary>
    internal ReadOnlySpan<long> StructureSignature
        => structureSignature;
}

/// <summary>
/// 正常页识别源租约。
/// </summary>
internal sealed class NormalPageRecognitionSourceLease(
    NormalPageSourceConsistencyCoordinator owner,
    long generation,
    NormalPageSourceFrame sourceFrame)
{
    internal NormalPageSourceConsistencyCoordinator Owner { get; } = owner;
    internal long Generation { get; } = generation;
    public NormalPageSourceFrame SourceFrame { get; } = sourceFrame;
    /// <summary>
    /// Only CompleteRecognition sets Completed, and once set it makes the lease unusable.
    /// </summary>
    internal bool Completed { get; set; }
}

/// <summary>
/// 正常页源证明。
/// </summary>
internal sealed class NormalPageSourceProof
{
    /// <summary>
    /// 占用块数组。
    /// </summary>
    private readonly bool[] occupiedBlocks;

    /// <summary>
    /// 构建源证明。
    /// </summary>
    /// <param name="owner">所有者</param>
    /// <param name="generation">代次</param>
    /// <param name="sourceFrame">源帧</param>
    /// <param name="occupiedBlocks">占用块掩码</param>
    internal NormalPageSourceProof(
        NormalPageSourceConsistencyCoordinator owner,
        long generation,
        NormalPageSourceFrame sourceFrame,
        ReadOnlySpan<bool> occupiedBlocks)
    {
        Owner = owner;
        Generation = generation;
        SourceFrame = sourceFrame;
        // The mask is copied again, so the proof owns its own array independent of the caller's
        // span.
        this.occupiedBlocks = occupiedBlocks.ToArray();
    }

    internal NormalPageSourceConsistencyCoordinator Owner { get; }
    internal long Generation { get; }
    public NormalPageSourceFrame SourceFrame { get; }
    internal ReadOnlySpan<bool> OccupiedBlocks => occupiedBlocks;
}

/// <summary>
/// 正常页源提交租约。
/// </summary>
/// <param name="owner">所有者</param>
/// <param name="generation">代次</param>
/// <param name="sourceProof">源证明</param>
/// <param name="allowNonDisplacingChanges">是否允许非位移变化</param>
internal sealed class NormalPageSourceCommitLease(
    NormalPageSourceConsistencyCoordinator owner,
    long generation,
    NormalPageSourceProof sourceProof,
    bool allowNonDisplacingChanges)
{
    internal NormalPageSourceConsistencyCoordinator Owner { get; } = owner;
    internal long Generation { get; } = generation;
    public NormalPageSourceProof SourceProof { get; } = sourceProof;
    /// <summary>
    /// This value is stored at creation and reused by TryCommit, so the commit is judged in the
    /// same mode as its lease.
    /// </summary>
    internal bool AllowNonDisplacingChanges { get; } = allowNonDisplacingChanges;
    /// <summary>
    /// Only TryCommit sets Consumed, and it does so before evaluating, so each commit lease allows
    /// at most one attempt.
    /// </summary>
    internal bool Consumed { get; set; }
}
