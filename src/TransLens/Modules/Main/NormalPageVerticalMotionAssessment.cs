/*
 * Pairs a vertical displacement estimate with flags for trusted motion and ambiguous-source
 * rejection.
 */
#nullable enable

using TransLens;

namespace TransLens.Modules.Main;

internal readonly record struct NormalPageVerticalMotionAssessment(
    VerticalFrameDisplacementEstimate Estimate,
    bool IsTrustedVerticalMotion,
    bool ShouldRejectAmbiguousSource);
