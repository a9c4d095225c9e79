/*
 * Returns the clamped locked region for hashing only under auto-track in locked mode with a
 * non-empty region; otherwise null.
 */
#nullable enable

namespace TransLens.Modules.Main;

internal static class SubtitleHashRegionPolicy
{
    public static SubtitleRegion? SelectHashRegion(
        bool useSubtitleAutoTrack,
        SubtitleTrackingMode mode,
        SubtitleRegion lockedRegion)
        => useSubtitleAutoTrack &&
           mode == SubtitleTrackingMode.Locked &&
           !lockedRegion.IsEmpty
            ? lockedRegion.Clamp()
            : null;
}
