/*
 * Pairs a source-consistency status with its reason, and uses the capture slot whenever a frame
 * translation, scroll coordinator or source-consistency coordinator exists.
 */
namespace TransLens.Modules.Main;

internal readonly record struct NormalPageSourceConsistencyDecision(
    NormalPageSourceConsistencyStatus Status,
    NormalPageSourceConsistencyReason Reason);

internal static class NormalPageCaptureSlotPolicy
{
    public static bool ShouldUse(bool hasFrameTranslation,
        bool hasScrollCoordinator,
        bool hasSourceConsistencyCoordinator)
        => hasFrameTranslation || hasScrollCoordinator || hasSourceConsistencyCoordinator;
}
