/*
 * Decides whether a failed capture is retried by counting attempts inside a time window, and gives
 * up once the count passes maxAttempts.
 */
namespace TransLens.Modules.Main;

/// <summary>What to do about a lost capture.</summary>
internal enum CaptureRecoveryAction
{
    /// <summary>Restart the capture.</summary>
    Recover,
    /// <summary>Too many attempts in the window: stop trying.</summary>
    GiveUp,
}

internal static class CaptureRecoveryPolicy
{
    public static (CaptureRecoveryAction Action, int AttemptCount, long WindowStartTicks) Decide(
        int recentCount, long windowStartTicks, long nowTicks, int maxAttempts, int windowMs)
    {
        if (recentCount <= 0 || nowTicks - windowStartTicks > windowMs)
            return (CaptureRecoveryAction.Recover, 1, nowTicks);

        // Example: recentCount 3 and maxAttempts 3 give 4 attempts, so the result is GiveUp.
        var attempts = recentCount + 1;
        return attempts <= maxAttempts
            ? (CaptureRecoveryAction.Recover, attempts, windowStartTicks)
            : (CaptureRecoveryAction.GiveUp, attempts, windowStartTicks);
    }
}
