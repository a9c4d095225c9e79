/*
 * The option classes the app binds from settings.json (section name = type name): the settings of
 * the translation target and the user's app-wide settings.
 */
namespace TransLens;

/// <summary>翻译目标的设置：各模块选用的插件与语言。</summary>
public class TargetSettings
{
    /// <summary>The plug-in chosen per module interface name, e.g. "ITranslateModule" → "LLMTranslator".</summary>
    public Dictionary<string, string> SelectedPlugins { get; set; } = [];

    /// <summary>Source and target language.</summary>
    public LanguageOptions Language { get; set; } = new();
}

/// <summary>用户的应用级设置。</summary>
public class UserSettings
{
    /// <summary>授权服务器根 URL（交给 <c>LicenseService.Configure</c>）；为空时不联网激活。</summary>
    public string? LicenseServerUrl { get; set; }
}
