/*
 * Maps a language pair to the config.yml files under the models root, in a directory named by
 * joining the two codes; for example, en and zh give root/enzh/config.yml.
 */
namespace TransLens.Plugin.BergamotTranslatorPlugin;

/// <summary>
/// 负责把语言方向解析为 Bergamot 的一个或两个模型配置文件。
/// </summary>
internal static class BergamotModelConfiguration
{
    /// <summary>
    /// 尝试解析直接翻译或以英文为枢纽的模型路径集合。
    /// <para>
    /// 直接方向缺失时会继续尝试源语言到英文、英文到目标语言的双模型路径，
    /// 只有两条枢纽路径都存在时才视为运行就绪。
    /// </para>
    /// </summary>
    /// <param name="modelsPath">模型存储根目录。</param>
    /// <param name="sourceLanguage">标准化源语言代码。</param>
    /// <param name="targetLanguage">标准化目标语言代码。</param>
    /// <returns>按执行顺序排列的配置路径；方向不可用时返回 <see langword="null"/>。</returns>
    public static IReadOnlyList<string>? TryResolve(string modelsPath, string sourceLanguage, string targetLanguage)
    {
        var directPath = Path.Combine(modelsPath, sourceLanguage + targetLanguage, "config.yml");
        if (File.Exists(directPath))
        {
            return [directPath];
        }

        // Pivot example: de to zh without a dezh directory checks deen and then enzh.
        var toEnglishPath = Path.Combine(modelsPath, sourceLanguage + "en", "config.yml");
        var fromEnglishPath = Path.Combine(modelsPath, "en" + targetLanguage, "config.yml");
        // If either pivot file is missing the result is null, never a one-element list.
        return File.Exists(toEnglishPath) && File.Exists(fromEnglishPath)
            ? [toEnglishPath, fromEnglishPath]
            : null;
    }
}
