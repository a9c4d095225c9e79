namespace TransLens.Modules;

/// <summary>
/// 在线翻译一次工作阶段的完整结果。逐句译文与终态必须共同取得。
/// </summary>
public sealed record OnlineTranslationBatchOutcome(
    string?[]? Translations,
    OnlineTranslationTerminalResult? TerminalResult);
