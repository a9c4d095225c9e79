/*
 * Reduces a verified manifest to one verdict by hashing each listed file through a function the
 * caller supplies. It stops at the first missing file or mismatched digest. IsTamper then splits
 * the verdicts into those pointing at altered files or manifest and those meaning Ok or that no
 * check could be made.
 */
namespace TransLens.Licensing;

/// <summary>
/// Verdict of the per-file binary integrity check.
/// </summary>
internal enum IntegrityVerdict
{
    /// <summary>Every declared file is present and its SHA-256 matches the manifest.</summary>
    Ok,

    /// <summary>The trust anchor or install directory is not available, or the check failed unexpectedly.</summary>
    NotConfigured,

    /// <summary>A declared file is missing on disk.</summary>
    FileMissing,

    /// <summary>A declared file's SHA-256 does not match the signed manifest.</summary>
    HashMismatch,

    /// <summary>The manifest is absent, malformed, or its signature does not verify.</summary>
    InvalidManifest,
}

/// <summary>
/// Given a verified manifest and a function that hashes a file relative to the
/// install directory, returns the first problem found or
/// <see cref="IntegrityVerdict.Ok"/>.
/// </summary>
internal static class IntegrityChecker
{
    /// <summary>
    /// Runs the integrity check over every declared file. Returns the FIRST problem
    /// found in enumeration order: a missing file yields
    /// <see cref="IntegrityVerdict.FileMissing"/>, a digest mismatch yields
    /// <see cref="IntegrityVerdict.HashMismatch"/>, otherwise
    /// <see cref="IntegrityVerdict.Ok"/>. Hash comparison is case-insensitive.
    /// </summary>
    /// <param name="manifest">An already-verified integrity manifest.</param>
    /// <param name="hashOf">
    /// Hashes a file by its path relative to the install directory; returns
    /// <see langword="null"/> when the file is missing.
    /// </param>
    public static IntegrityVerdict Check(IntegrityManifest manifest, Func<string, string?> hashOf)
    {
        // Files are checked in manifest order, and the loop stops at the first problem. With a.exe
        // matching, b.dll missing and c.dll mismatched, the result is FileMissing and c.dll is
        // never hashed.
        foreach (var entry in manifest.Files)
        {
            var actual = hashOf(entry.Path);
            if (actual is null) return IntegrityVerdict.FileMissing;
            // Ignoring case lets a digest written in uppercase hex in the manifest match a
            // lowercase computed one.
            if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                return IntegrityVerdict.HashMismatch;
        }

        // An empty file list reaches here without hashing anything and yields Ok.
        return IntegrityVerdict.Ok;
    }

    /// <summary>
    /// Classifies a verdict as tamper. True for
    /// <see cref="IntegrityVerdict.FileMissing"/>,
    /// <see cref="IntegrityVerdict.HashMismatch"/> and
    /// <see cref="IntegrityVerdict.InvalidManifest"/>; false for
    /// <see cref="IntegrityVerdict.Ok"/> and <see cref="IntegrityVerdict.NotConfigured"/>.
    /// </summary>
    public static bool IsTamper(IntegrityVerdict verdict) =>
        verdict is IntegrityVerdict.FileMissing or IntegrityVerdict.HashMismatch or IntegrityVerdict.InvalidManifest;
}
