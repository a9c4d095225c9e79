/*
 * The option classes the app binds from settings.json (section name = type name): the settings of
 * the translation target and the user's app-wide settings.
 */
using TransLens.Modules.Startup;

namespace TransLens;

/// <summary>翻译目标的设置：各模块选用的插件与语言。</summary>
public class TargetSettings
{
    /// <summary>The plug-in chosen per module interface name, e.g. "ITranslateModule" → "LLMTranslator".</summary>
    public Dictionary<string, string> SelectedPlugins { get; set; } = [];

    /// <summary>Source and target language.</summary>
    public LanguageOptions Language { get; set; } = new();

    /// <summary>译文以覆盖层叠加在目标窗口上（true），或显示在单独的截图窗口中（false）。</summary>
    public bool Overlay { get; set; } = true;

    /// <summary>覆盖层上鼠标悬停的译文：false 时隐藏（露出原文），true 时只显示悬停处的译文。</summary>
    public bool InvertPointerBehavior { get; set; }
}

/// <summary>用户的应用级设置。</summary>
public class UserSettings
{
    /// <summary>授权服务器根 URL（交给 <c>LicenseService.Configure</c>）；为空时不联网激活。</summary>
    public string? LicenseServerUrl { get; set; }

    /// <summary>全局快捷键（由 ApplicationHotKeyService 注册）。</summary>
    public List<ApplicationHotKeyBinding> HotKeys { get; set; } = [];

    /// <summary>学习模式：把目标进程中出现的未知对话框窗口类记为弹窗（保存在 learned-popups.json）。</summary>
    public bool LearnPopupClasses { get; set; }
}
