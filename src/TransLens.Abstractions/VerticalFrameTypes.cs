/*
 * Inputs and results of VerticalFrameDisplacementEstimator: the gradient projection of one frame,
 * and the vertical shift found between two of them.
 */
namespace TransLens;

/// <summary>The features of one BGRA frame that the vertical shift is estimated from.</summary>
public sealed record VerticalFrameFeatures(int Width, int Height, int StripCount, double[] GradientProjection);

/// <summary>What the estimator concluded about the motion between two frames.</summary>
public enum VerticalFrameDisplacementKind
{
    InsufficientEvidence,
    RigidAlignment,
    VerticalMotionOnly,
    LocalOrMixedMotion,
}

/// <summary>The vertical shift between two frames and the evidence for it.</summary>
public sealed record VerticalFrameDisplacementEstimate(
    VerticalFrameDisplacementKind Kind,
    int VerticalDisplacement,
    double Confidence,
    double BestScore,
    double ZeroScore,
    double MarginOverNonZero,
    int ValidRegionCount);
