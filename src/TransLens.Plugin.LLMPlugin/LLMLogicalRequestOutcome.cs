/*
 * Pairs a logical request's value with its terminal translation result.
 */
using TransLens.Modules;

namespace TransLens.Plugin.LLMPlugin;

internal readonly record struct LLMLogicalRequestOutcome<T>(
    T Value,
    OnlineTranslationTerminalResult TerminalResult);
