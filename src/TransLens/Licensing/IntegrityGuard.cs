/*
 * Decides the startup integrity verdict for the install directory. It reads the manifest file
 * there and verifies its signature with the built-in public key through
 * IntegrityManifest.TryVerify. It then gives IntegrityChecker.Check a callback that hashes each
 * listed file relative to that directory. Only a verified manifest reaches the per-file check, and
 * Evaluate never throws.
 */
using System.IO;

namespace TransLens.Licensing;

/// <summary>
/// Runs the startup integrity check against the signed manifest that sits next to
/// the running executable.
/// </summary>
internal static class IntegrityGuard
{
    /// <summary>
    /// SPKI public key (EC P-256, standard Base64) trusted to have signed the
    /// integrity manifest.
    /// </summary>
    private const string PublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjyji4Rm0c0go+GxbmkTnzhysJlQtgM3lK4lnci0u6E8yhs8YPIIx7jRcZWfJcrg4fqpdVT9LPOXSQE5DoNluPA==";

    /// <summary>
    /// Checks the signed <c>integrity.manifest</c> in the directory of the running
    /// executable and returns the verdict. Never throws.
    /// </summary>
    public static IntegrityVerdict CheckStartup()
    {
        // Environment.ProcessPath can be null, which leaves the directory null, so Evaluate
        // returns NotConfigured.
        return Evaluate(Path.GetDirectoryName(Environment.ProcessPath), PublicKeySpki);
    }

    /// <summary>
    /// Checks the manifest in the given install directory. Returns
    /// <see cref="IntegrityVerdict.NotConfigured"/> when the key or directory is
    /// missing or an unexpected error occurs, and
    /// <see cref="IntegrityVerdict.InvalidManifest"/> when the manifest is absent or
    /// its signature does not verify. Never throws.
    /// </summary>
    public static IntegrityVerdict Evaluate(string? exeDir, string publicKeySpki)
    {
        try
        {
            if (string.IsNullOrEmpty(publicKeySpki)) return IntegrityVerdict.NotConfigured;
            if (string.IsNullOrEmpty(exeDir)) return IntegrityVerdict.NotConfigured;

            var manifestPath = Path.Combine(exeDir, "integrity.manifest");
            if (!File.Exists(manifestPath)) return IntegrityVerdict.InvalidManifest;

            var signed = File.ReadAllText(manifestPath);
            var manifest = IntegrityManifest.TryVerify(signed, publicKeySpki);
            if (manifest is null) return IntegrityVerdict.InvalidManifest;

            // A file that cannot be opened or read gives a null hash, which Check reports as
            // FileMissing, the same as an absent file.
            return IntegrityChecker.Check(manifest, rel => HashFile(Path.Combine(exeDir, rel)));
        }
        catch
        {
            return IntegrityVerdict.NotConfigured;
        }
    }

    /// <summary>
    /// Hex-lowercase SHA-256 of the file's stream bytes, or <see langword="null"/> if missing.
    /// </summary>
    private static string? HashFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            // HashData reads the stream to its end; the 32-byte digest becomes 64 lowercase hex
            // characters, compared with the manifest ignoring case.
            return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
        }
        catch
        {
            return null;
        }
    }
}
