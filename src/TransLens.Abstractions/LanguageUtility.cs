/*
 * Language-code checks that read only the first two characters, plus a counter of space-separated
 * segments.
 */
using Panlingo.LanguageIdentification.FastText;
using System;

namespace TransLens;

public static class LanguageUtility
{
    /// <summary>
    /// lang needs at least two characters or the range throws.
    /// </summary>
    public static bool IsSpaceLang(string lang) => lang[..2] != "ja"; //日本語はスペース区切りでない別カウント

    public static bool IsSpecialLang(string lang) => lang[..2] is "ja" or "zh" or "ko" or "ru";
    /// <summary>
    /// Counts segments between spaces: "" gives 0, "a b" gives 2, "a  b" gives 3, "a " gives 1.
    /// </summary>
    public static int WordCount(string text)
    {
        //高速計算
        ReadOnlySpan<char> span = text.AsSpan();
        int count = 0;

        while (!span.IsEmpty)
        {
            count++;
            int index = span.IndexOf(' ');
            if (index == -1)
                break;

            span = span.Slice(index + 1);
        }

        return count;
    }

}
