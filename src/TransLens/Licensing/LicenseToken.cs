/*
 * The licence token the server issues, verified with the built-in public key. Its signed text has
 * the form of the integrity manifest: base64url(payload JSON) + "." + base64url(raw P1363 r||s),
 * ECDSA P-256 with SHA-256 over the ASCII of the left part. Only a token whose signature verifies
 * is parsed, and the payload then answers the fingerprint, expiry and refresh questions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TransLens.Licensing;

/// <summary>
/// 已验签的授权 token 载荷：<c>{"fingerprint":"…","issuedAt":…,"refreshAt":…,"expiresAt":…}</c>，
/// 时间均为 Unix 秒。
/// </summary>
internal sealed class LicenseToken
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>token 颁给的机器指纹。</summary>
    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; init; } = string.Empty;

    /// <summary>颁发时间（Unix 秒），时钟回拨检测的基线之一。</summary>
    [JsonPropertyName("issuedAt")]
    public long IssuedAt { get; init; }

    /// <summary>应联网续期的时间（Unix 秒）。</summary>
    [JsonPropertyName("refreshAt")]
    public long RefreshAt { get; init; }

    /// <summary>硬过期时间（Unix 秒）。</summary>
    [JsonPropertyName("expiresAt")]
    public long ExpiresAt { get; init; }

    /// <summary>token 是否颁给了这个指纹；空指纹从不匹配。</summary>
    public bool MatchesFingerprint(string fingerprint)
        => !string.IsNullOrEmpty(fingerprint) && string.Equals(Fingerprint, fingerprint, StringComparison.Ordinal);

    /// <summary>到 <paramref name="now"/> 时是否已硬过期。</summary>
    public bool IsHardExpired(DateTimeOffset now) => now.ToUnixTimeSeconds() >= ExpiresAt;

    /// <summary>到 <paramref name="now"/> 时是否已到续期时间。</summary>
    public bool NeedsRefresh(DateTimeOffset now) => now.ToUnixTimeSeconds() >= RefreshAt;

    /// <summary>
    /// 用 SPKI 公钥（标准 Base64）验签并解出载荷；签名不符、格式错误或任何异常时返回 <see langword="null"/>，从不抛出。
    /// </summary>
    public static LicenseToken? TryVerify(string? token, string publicKeySpki)
    {
        try
        {
            return IntegrityManifest.VerifyPayload(token, publicKeySpki) is { } payload
                ? JsonSerializer.Deserialize<LicenseToken>(payload, JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }
}
