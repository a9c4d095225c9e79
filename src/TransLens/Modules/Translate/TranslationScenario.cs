/*
 * The translation scenarios the user picks in the scene settings, and the ways a game scene is
 * scanned.
 */
namespace TransLens.Modules.Translate;

/// <summary>画面翻译场景。</summary>
public enum TranslationScenario
{
    /// <summary>普通页面（默认）。</summary>
    NormalPage,
    /// <summary>视频字幕。</summary>
    Video,
    /// <summary>游戏。</summary>
    Game,
    /// <summary>字幕。</summary>
    Subtitle,
    /// <summary>未知场景；不记录诊断样本。</summary>
    Unknown,
}

/// <summary>游戏内部检测模式。</summary>
public enum GameScanMode
{
    /// <summary>只扫描设定的对话区域。</summary>
    DialogueAreas,
    /// <summary>智能扫描整个画面。</summary>
    SmartFullFrame,
}
