namespace TransLens.Modules.Translate;

internal static class TranslationCacheFillPolicy
{
    /// <summary>
    /// Fills unresolved texts from cache; the updated flag is true if at least one unresolved text was filled.
    /// </summary>
    public static IReadOnlyList<TextRect> Fill(
        IEnumerable<TextRect> texts,
        Func<string, bool> contains,
        Func<string, string?> get,
        out bool updated)
    {
        var changed = false;
        var filled = texts.Select(text =>
        {
            if (text.TranslatedText is null && contains(text.SourceText))
            {
                // Captured by the lambda; it is only correct because ToArray forces the whole
                // sequence before the out value is set.
                changed = true;
                // contains and get are separate calls, so an entry removed between them leaves
                // TranslatedText null.
                return text with { TranslatedText = get(text.SourceText) };
            }
            return text;
        }).ToArray();
        updated = changed;
        return filled;
    }
}
