/*
 * Decides from the startup license snapshot and the supplied time whether features may be used,
 * returning at the first failed check.
 */
namespace TransLens.Licensing;

/// <summary>
/// Static capability gate. Maps the immutable startup snapshot onto a verdict via
/// <see cref="LicenseToken.TryVerify"/>. Pure function of snapshot and clock.
/// </summary>
internal static class CapabilityGate
{
    public static CapabilityVerdict Check(LicenseRuntimeSnapshot snapshot, DateTimeOffset now)
    {
        if (snapshot is null || string.IsNullOrEmpty(snapshot.Token))
            return CapabilityVerdict.NotLicensed;

        var payload = LicenseToken.TryVerify(snapshot.Token, snapshot.PublicKeySpki);
        if (payload is null)
            return CapabilityVerdict.TamperSuspected;

        if (!payload.MatchesFingerprint(snapshot.Fingerprint))
            return CapabilityVerdict.TamperSuspected;

        // Signature and fingerprint come before expiry, so a token failing either is
        // TamperSuspected even if expired; only a valid, matching, expired token is Recoverable.
        if (payload.IsHardExpired(now))
            return CapabilityVerdict.Recoverable;

        return CapabilityVerdict.Ok;
    }
}
