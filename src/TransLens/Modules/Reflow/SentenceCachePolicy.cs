/*
 * Builds string cache keys for translated sentence units so that a cached translation is reused
 * only when every input that can change it matches. Each key is a run of length-prefixed fields.
 * The contextual variant adds a SHA-256 digest of the normalized surrounding context and uses its
 * own version prefix, so contextual and plain entries never share a key.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Reflow;

/// <summary>短句 cache 的正确性键。所有会改变译文语义的组成都进入 key。</summary>
public static class SentenceCachePolicy
{
    /// <summary>
    /// 分段规范化版本。升级 key 格式或规范化语义时递增——旧条目由前缀与新条目区分。
    /// </summary>
    public const string SegmentationVersion = "sr1";

    /// <summary>
    /// 带上下文的 cache 格式。隔离真实 sequence context 与 line-local
    /// fallback——把两种数据混写进同一个 cache key 会把结果本身变成伪结果。
    /// </summary>
    public const string ContextualSegmentationVersion = "sr3";

    /// <summary>
    /// cache key = 分段版本 + 场景 + 源/目标语言 + 引擎 + 模型标识 + 规范化单位。
    /// 换引擎或换模型必须换 key——不同引擎的译文不可互换。
    /// </summary>
    public static string ComposeKey(
        string normalizedUnit, string scene,
        string sourceLanguage, string targetLanguage,
        string engineName, string modelIdentity)
    {
        // Field order is part of the key format: moving or adding a field changes every key
        // produced.
        var sb = new StringBuilder();
        AppendField(sb, SegmentationVersion);
        AppendField(sb, scene);
        AppendField(sb, sourceLanguage);
        AppendField(sb, targetLanguage);
        AppendField(sb, engineName);
        AppendField(sb, modelIdentity);
        AppendField(sb, normalizedUnit);
        return sb.ToString();
    }

    public static string ComposeContextualKey(
        string normalizedUnit, string scene,
        string sourceLanguage, string targetLanguage,
        string engineName, string modelIdentity, string context)
    {
        // 复用同一个空白归一化函数，避免换行/多空格只影响 request identity、
        // 不影响 context identity 的"近似一致"漂移。
        string normalizedContext = NormalizeUnit(context);
        // Hashing gives the context a fixed 64-character hex identity whatever its length, while
        // any change to the normalized context still changes the key.
        string contextIdentity = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(normalizedContext)));
        var sb = new StringBuilder();
        AppendField(sb, ContextualSegmentationVersion);
        AppendField(sb, scene);
        AppendField(sb, sourceLanguage);
        AppendField(sb, targetLanguage);
        AppendField(sb, engineName);
        AppendField(sb, modelIdentity);
        AppendField(sb, contextIdentity);
        AppendField(sb, normalizedUnit);
        return sb.ToString();
    }

    /// <summary>规范化单位（单句）——复用 source 规范化。</summary>
    public static string NormalizeUnit(string text)
        => TranslationTextNormalizer.NormalizeSource(text);

    private static void AppendField(StringBuilder sb, string value)
    {
        // The length prefix keeps field boundaries unambiguous even when a value contains ':' or
        // '|'. For example ("ab","c") gives "2:ab|1:c|" but ("a","bc") gives "1:a|2:bc|".
        sb.Append(value.Length).Append(':').Append(value).Append('|');
    }
}
