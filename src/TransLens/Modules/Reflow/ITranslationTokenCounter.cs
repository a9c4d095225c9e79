/*
 * Token counting contract of a translation engine, used to keep translation units within the
 * engine's token budget.
 */
namespace TransLens.Modules.Reflow;

/// <summary>Counts the tokens an engine sees for a text.</summary>
public interface ITranslationTokenCounter
{
    /// <summary>Token count of the whole text.</summary>
    int CountTokens(string text);

    /// <summary>
    /// text.Length + 1 entries; entry i is the token count of the first i characters, or -1 where
    /// the counter cannot tell.
    /// </summary>
    int[] AnalyzePrefixCounts(string text);
}
