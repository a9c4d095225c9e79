/*
 * Judges a vertical displacement estimate for the normal-page source-consistency check: whether it
 * is trusted scrolling, and whether an inconclusive whole-frame estimate hides text that moved
 * vertically under the recognised regions (an ambiguous source).
 */
namespace TransLens.Modules.Main;

/// <summary>
/// 正常页纵向运动判定策略。
/// </summary>
internal static class NormalPageVerticalMotionPolicy
{
    /// <summary>
    /// 评估源帧到最新帧的纵向运动；整帧估计不明确时，再只在已识别文本所占区域上估计，
    /// 若这些区域发生了可信的纵向位移，则源帧不明确，应拒绝。
    /// </summary>
    /// <param name="source">识别所用源帧的特征</param>
    /// <param name="latest">最新帧的特征</param>
    /// <param name="estimate">整帧位移估计</param>
    /// <param name="occupiedBlocks">已占用块掩码（行优先的方形网格）</param>
    /// <returns>运动评估</returns>
    public static NormalPageVerticalMotionAssessment Assess(
        VerticalFrameFeatures source,
        VerticalFrameFeatures latest,
        VerticalFrameDisplacementEstimate estimate,
        ReadOnlySpan<bool> occupiedBlocks)
    {
        var trusted = IsTrustedVerticalMotion(estimate);
        Span<bool> regionMask = stackalloc bool[VerticalFrameDisplacementEstimator.RegionMaskLength];
        var rejectAmbiguous = !trusted &&
            estimate.Kind != VerticalFrameDisplacementKind.RigidAlignment &&
            TryBuildRegionMask(occupiedBlocks, regionMask) &&
            IsTrustedVerticalMotion(
                VerticalFrameDisplacementEstimator.EstimateOccupiedRegions(source, latest, regionMask));
        return new NormalPageVerticalMotionAssessment(estimate, trusted, rejectAmbiguous);
    }

    /// <summary>
    /// 估计是否为可信的纵向滚动：仅纵向运动，或带非零位移的刚性对齐。
    /// </summary>
    /// <param name="estimate">位移估计</param>
    /// <returns>是否可信</returns>
    public static bool IsTrustedVerticalMotion(VerticalFrameDisplacementEstimate estimate)
        => estimate.Kind == VerticalFrameDisplacementKind.VerticalMotionOnly ||
           estimate.Kind == VerticalFrameDisplacementKind.RigidAlignment && estimate.VerticalDisplacement != 0;

    /// <summary>
    /// 把方形占用网格映射到估计器的 8×8 采样区域掩码：与占用格重叠的区域为 true。
    /// 网格不是方形或没有占用格时返回 false。
    /// </summary>
    private static bool TryBuildRegionMask(ReadOnlySpan<bool> occupiedBlocks, Span<bool> regionMask)
    {
        var side = (int)Math.Round(Math.Sqrt(occupiedBlocks.Length));
        var regions = (int)Math.Round(Math.Sqrt(regionMask.Length));
        if (side == 0 || side * side != occupiedBlocks.Length)
            return false;

        var any = false;
        for (var i = 0; i < occupiedBlocks.Length; i++)
        {
            if (!occupiedBlocks[i])
                continue;
            any = true;
            int row = i / side, column = i % side;
            for (var band = row * regions / side; band <= ((row + 1) * regions - 1) / side; band++)
                for (var strip = column * regions / side; strip <= ((column + 1) * regions - 1) / side; strip++)
                    regionMask[band * regions + strip] = true;
        }

        return any;
    }
}
