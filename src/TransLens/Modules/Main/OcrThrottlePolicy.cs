namespace TransLens.Modules.Main;

/// <summary>
/// Model-free policy for deciding whether an OCR API request should skip.
/// </summary>
internal static class OcrThrottlePolicy
{
    /// <summary>
    /// Returns true when a previous OCR timestamp exists and the current
    /// timestamp falls inside the throttle window.
    /// </summary>
    public static bool ShouldThrottle(
        long nowTicks,
        long lastOcrTicks,
        int minIntervalMs)
        => lastOcrTicks != 0 &&
           nowTicks - lastOcrTicks < minIntervalMs;
}
