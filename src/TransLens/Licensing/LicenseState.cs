/*
 * The stored licence: the key, the signed token, the fingerprint it was bound to and the time of
 * the last successful check. It lives in the user folder as JSON, protected with LicenseProtector;
 * a file that is absent, cannot be decrypted or does not parse reads as no licence.
 */
using System.IO;
using System.Text.Json;

namespace TransLens.Licensing;

/// <summary>持久化的授权状态（用户目录下的 <c>license.dat</c>）。</summary>
public sealed class LicenseState
{
    private static readonly string FilePath = Path.Combine(PathUtility.UserDir, "license.dat");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>授权码。</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>服务器签发的 token；清空即视为未激活。</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>激活时的本机指纹。</summary>
    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>上次联网校验成功的时间，时钟回拨检测的基线之一。</summary>
    public DateTimeOffset? LastCheckUtc { get; set; }

    /// <summary>读取已保存的授权；没有、解不开或已损坏时返回 <see langword="null"/>。</summary>
    public static LicenseState? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var (json, _) = LicenseProtector.Unprotect(File.ReadAllText(FilePath));
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<LicenseState>(json, JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>加密后写入用户目录（用当前 entropy，旧 entropy 的数据借此迁移）。</summary>
    public void Save()
    {
        Directory.CreateDirectory(PathUtility.UserDir);
        File.WriteAllText(FilePath, LicenseProtector.Protect(JsonSerializer.Serialize(this, JsonOptions)));
    }
}
