/*
 * Encrypts stored licence strings with DPAPI in current-user scope and marks the result with a
 * "dpapi:" prefix followed by Base64. Unprotect tries the current entropy first, then the legacy
 * one, and reports which one worked. Protect uses that flag to re-encrypt legacy values under the
 * current entropy, leaving current and unreadable values as they are. Values without the prefix
 * pass through as plain text in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TransLens.Licensing;

/// <summary>
/// 用 DPAPI（当前用户）加密存储授权数据，密文带 "dpapi:" 前缀；
/// 解密时兼容旧 entropy 加密的历史数据，并在再次保存时迁移到当前 entropy。
/// </summary>
internal static class LicenseProtector
{
    // 当前 entropy
    private static readonly byte[] entropyNew = Encoding.UTF8.GetBytes("TransLens.License");

    // 旧 entropy（仅用于解密历史数据）
    private static readonly byte[] entropyOld = Deobfuscate(new byte[]
    {
        0x00, // legacy entropy placeholder
    });

    private const string Prefix = "dpapi:";

    private const byte ObfKey = 90;

    /// <summary>XOR 解码</summary>
    private static byte[] Deobfuscate(byte[] x)
    {
        var r = new byte[x.Length];
        // Each byte is XORed with ObfKey, so applying the method twice returns the input.
        for (var i = 0; i < x.Length; i++) r[i] = (byte)(x[i] ^ ObfKey);
        return r;
    }

    /// <summary>把明文加密为带 "dpapi:" 前缀的可存储字符串；加密异常时返回原文（保守降级）。</summary>
    public static string Protect(string value)
    {
        // Null and empty strings come back unchanged, so an empty value is never stored as
        // prefixed ciphertext.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (!value.StartsWith(Prefix, System.StringComparison.Ordinal))
        {
            return Encrypt(value, entropyNew) ?? value;
        }
        else
        {
            // 已加密的值：仅当用的是旧 entropy 时才迁移到当前 entropy
            var (plain, usedLegacy) = Unprotect(value);
            if (plain is null)
            {
                return value; // 完全解不开，保持原样
            }
            // A value already under the current entropy is returned as is, so repeated saves do
            // not re-encrypt it.
            if (!usedLegacy)
            {
                return value;
            }
            return Encrypt(plain, entropyNew) ?? value;
        }
    }

    /// <summary>
    /// 把存储值解回明文；无 "dpapi:" 前缀时视为明文。
    /// 第二项表示是否用旧 entropy 解开。
    /// </summary>
    public static (string? Value, bool UsedLegacyStack) Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, System.StringComparison.Ordinal))
        {
            return (stored, false);
        }

        // Invalid Base64 after the prefix is reported as unreadable (null), the same as a failed
        // decryption.
        var raw = TryFromBase64(stored[Prefix.Length..]);
        if (raw is null)
        {
            return (null, false);
        }

        // Step 1：试当前 entropy
        var plain1 = Decrypt(raw, entropyNew);
        if (plain1 is not null)
            return (plain1, false);

        // Step 2：试旧 entropy
        var plain2 = Decrypt(raw, entropyOld);
        if (plain2 is not null)
            return (plain2, true);

        // 都解不开，交由上层按坏存储处理
        return (null, false);
    }

    private static string? Encrypt(string plain, byte[] entropy)
    {
        try
        {
            // Any encryption failure becomes null, which Protect turns into keeping the original
            // text.
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), entropy, DataProtectionScope.CurrentUser);
            return Prefix + Convert.ToBase64String(cipher);
        }
        catch
        {
            return null;
        }
    }

    private static string? Decrypt(byte[] cipher, byte[] entropy)
    {
        try
        {
            var plain = ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    private static byte[]? TryFromBase64(string s)
    {
        try
        {
            return Convert.FromBase64String(s);
        }
        catch
        {
            return null;
        }
    }
}
