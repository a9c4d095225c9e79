/*
 * Turns a signed manifest string into a manifest object only when its ECDSA signature checks out.
 * The text is split at its first dot, and the left part's ASCII bytes are verified against the
 * decoded right part. Only after that is the left part decoded and parsed as JSON.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TransLens.Licensing;

/// <summary>
/// A signed integrity manifest, ECDSA P-256 / SHA-256.
///
/// Signed text format:
///   signedText  = base64url(manifestJsonUtf8) + "." + base64url(rawSignature)
///   signedBytes = ASCII bytes of base64url(manifestJsonUtf8)        <-- covered by sig
///
/// The manifest JSON form:
///   {"version":"...","files":[{"path":"a.exe","sha256":"<lowercase hex>"},...]}
///
/// Signature is raw IEEE P1363 (r||s) over signedBytes, verified with SHA256.
/// The SPKI key is standard Base64.
/// </summary>
internal sealed class IntegrityManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("files")]
    public IReadOnlyList<IntegrityFileEntry> Files { get; init; } = Array.Empty<IntegrityFileEntry>();

    /// <summary>
    /// Web defaults make property matching case-insensitive, so "Files" or "FILES" still binds to
    /// the attributed names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Verifies the signed manifest and, if the signature checks out, returns the
    /// deserialized manifest. Returns <see langword="null"/> on any failure
    /// (wrong sig, malformed input, null/empty inputs, exceptions). Never throws.
    /// </summary>
    public static IntegrityManifest? TryVerify(string? signed, string? publicKeyBase64Spki)
    {
        try
        {
            // Fields absent from the JSON keep their defaults, an empty version and file list, and
            // a literal null body returns null.
            return VerifyPayload(signed, publicKeyBase64Spki) is { } payload
                ? JsonSerializer.Deserialize<IntegrityManifest>(payload, JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the signature of a text in the signed form above and returns the decoded payload
    /// bytes, or <see langword="null"/> on any failure. Never throws. The licence token shares
    /// this form.
    /// </summary>
    internal static byte[]? VerifyPayload(string? signed, string? publicKeyBase64Spki)
    {
        if (string.IsNullOrWhiteSpace(signed) || string.IsNullOrWhiteSpace(publicKeyBase64Spki)) return null;

        var dot = signed.IndexOf('.');
        // Both parts must be non-empty, so "abc." and ".abc" are rejected; any later dots fall
        // into the signature part, which then fails to decode or verify.
        if (dot <= 0 || dot >= signed.Length - 1) return null;

        try
        {
            // The signed bytes are the ASCII text of the base64url manifest part.
            var signedBytes = Encoding.ASCII.GetBytes(signed[..dot]);
            // For P-256 the raw r||s signature is 64 bytes; any other length is rejected.
            var raw = Base64Url.DecodeFromChars(signed.AsSpan(dot + 1));
            var spki = Convert.FromBase64String(publicKeyBase64Spki);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);

            if (!ecdsa.VerifyData(signedBytes, raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;

            return Base64Url.DecodeFromChars(signed.AsSpan(0, dot));
        }
        catch
        {
            return null;
        }
    }
}
