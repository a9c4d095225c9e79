/*
 * The rules under the licence: the evaluator's statuses, the capability gate's verdicts, the tamper
 * fuse and the startup integrity check, each over tokens or a manifest signed with a key pair the
 * test makes and hands in as the public-key parameter.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TransLens.Licensing;

namespace TransLens.Tests.Licensing;

/// <summary>
/// key signs every token and manifest, and its public half is passed in as Spki; foreignKey signs
/// tokens that fail verification against it; directory is only created by the integrity test.
/// </summary>
public sealed class LicenseRulesTests : IDisposable
{
    private const string Fingerprint = "machine-a";

    /// <summary>
    /// A fixed instant (Unix 2,000,000,000) keeps every token time and the evaluator's clock
    /// deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(2_000_000_000);

    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string directory = Path.Combine(Path.GetTempPath(), "translens-integrity-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Base64 of the DER SubjectPublicKeyInfo, the public-key form that both the evaluator and the
    /// integrity guard take here.
    /// </summary>
    private string Spki => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    [Fact]
    public void EvaluatorGivesEachStatus()
    {
        Assert.Equal(LicenseStatus.NotActivated, Evaluate(null));
        // The evaluator treats a token signed by another key as no licence at all rather than as
        // Invalid, while a token for another machine counts as Invalid.
        Assert.Equal(LicenseStatus.NotActivated, Evaluate(Token(signer: foreignKey)));
        Assert.Equal(LicenseStatus.Invalid, Evaluate(Token(fingerprint: "machine-b")));
        // A last check two days after Now looks like the clock has run backwards.
        Assert.Equal(LicenseStatus.ClockRollback, Evaluate(Token(), Now.AddDays(2)));
        // With refreshAt at Now-7200 and expiresAt at Now-1, both times have passed, which gives
        // Expired; with only refreshAt past (Now-1) and expiresAt at Now+7200, the result is
        // NeedsRefresh.
        Assert.Equal(LicenseStatus.Expired, Evaluate(Token(refresh: -7200, expires: -1)));
        Assert.Equal(LicenseStatus.NeedsRefresh, Evaluate(Token(refresh: -1)));
        Assert.Equal(LicenseStatus.Activated, Evaluate(Token()));
    }

    [Fact]
    public void GateGivesEachVerdict()
    {
        Assert.Equal(CapabilityVerdict.NotLicensed, CapabilityGate.Check(null!, Now));
        // Unlike the evaluator, the gate reports both a foreign signature and a wrong machine as
        // TamperSuspected, while an expired token is only Recoverable.
        Assert.Equal(CapabilityVerdict.TamperSuspected, Check(Token(signer: foreignKey)));
        Assert.Equal(CapabilityVerdict.TamperSuspected, Check(Token(fingerprint: "machine-b")));
        Assert.Equal(CapabilityVerdict.Recoverable, Check(Token(expires: -1)));
        Assert.Equal(CapabilityVerdict.Ok, Check(Token()));
    }

    [Fact]
    public void TrippedGuardBlowsOnceTheEarliestDelayHasPassed()
    {
        var guard = new TamperGuard();
        // The first trip is due at 1000+500 = 1500 and the second at 1200+5000 = 6200; the
        // earliest wins, so 1499 is not blown and 1500 already is.
        guard.Trip(1000, 500);
        guard.Trip(1200, 5000);

        Assert.False(guard.IsBlown(1499));
        Assert.True(guard.IsBlown(1500));
    }

    [Fact]
    public void IntegrityGuardFindsChangedAndMissingFiles()
    {
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, "TransLens.dll");
        File.WriteAllText(file, "app");
        // Lower-case hex SHA-256 of the bytes "app"; WriteAllText writes those same three bytes
        // with no BOM, so the hash matches the file.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData("app"u8));
        // The manifest uses the same signed base64url form as a token, with a version and a list
        // of relative paths and hashes.
        File.WriteAllText(Path.Combine(directory, "integrity.manifest"), Sign(key, new { version = "1", files = new[] { new { path = "TransLens.dll", sha256 } } }));
        Assert.Equal(IntegrityVerdict.Ok, IntegrityGuard.Evaluate(directory, Spki));

        File.WriteAllText(file, "app!");
        Assert.Equal(IntegrityVerdict.HashMismatch, IntegrityGuard.Evaluate(directory, Spki));

        File.Delete(file);
        // A deleted file gives its own FileMissing verdict rather than a hash mismatch.
        Assert.Equal(IntegrityVerdict.FileMissing, IntegrityGuard.Evaluate(directory, Spki));
    }

    public void Dispose()
    {
        key.Dispose();
        foreignKey.Dispose();
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>
    /// A null token passes no state at all, which is the path that yields NotActivated; the
    /// fingerprint delegate always returns the same machine name.
    /// </summary>
    private LicenseStatus Evaluate(string? token, DateTimeOffset? lastCheck = null) => LicenseEvaluator.Compute(
        token is null ? null : new LicenseState { Token = token, LastCheckUtc = lastCheck }, Spki, () => Fingerprint, Now);

    /// <summary>
    /// The snapshot always claims Activated, so the different verdicts in the gate test come from
    /// the token alone.
    /// </summary>
    private CapabilityVerdict Check(string token)
        => CapabilityGate.Check(new LicenseRuntimeSnapshot(token, Spki, Fingerprint, LicenseStatus.Activated, Now), Now);

    /// <summary>A token for <see cref="Now"/>; the times are seconds from it.</summary>
    private string Token(string fingerprint = Fingerprint, long refresh = 3600, long expires = 7200, ECDsa? signer = null)
    {
        // With the defaults, issuedAt = Now-3600, refreshAt = Now+3600 and expiresAt = Now+7200.
        var now = Now.ToUnixTimeSeconds();
        return Sign(signer ?? key, new { fingerprint, issuedAt = now - 3600, refreshAt = now + refresh, expiresAt = now + expires });
    }

    /// <summary>base64url(JSON) + "." + base64url(P1363 signature over the ASCII of the left part).</summary>
    private static string Sign(ECDsa signer, object payload)
    {
        // The signature covers the ASCII bytes of the base64url text rather than the raw JSON, and
        // the JSON property names are the anonymous type's names as written.
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        // P1363 format gives the fixed-length r‖s signature (64 bytes for P-256) rather than DER.
        var signature = signer.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return body + "." + Base64Url.EncodeToString(signature);
    }
}
