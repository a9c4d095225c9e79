/*
 * Regex test for OCR text that contains no letters.
 */
using System.Text.RegularExpressions;

namespace TransLens;

/// <summary>Static text predicates for OCR text.</summary>
public static partial class OcrUtility
{
    /// <summary>
    /// The + quantifier means an empty string never matches.
    /// </summary>
    [GeneratedRegex(@"^[\s\p{S}\p{P}\d]+$")]
    public static partial Regex AllSymbolOrSpace();
}
