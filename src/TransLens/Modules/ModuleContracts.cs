/*
 * Contracts of the app's own modules that the main view models receive from DI: the translation
 * cache and the overlay colour module.
 */
using Windows.Graphics.Imaging;

namespace TransLens.Modules;

/// <summary>The translation cache: exact entries plus fuzzy lookups of near sources.</summary>
public interface ICacheModule
{
    /// <summary>
    /// Whether a translation is cached for <paramref name="src"/>, exactly or within the fuzzy
    /// threshold (the module's setting when null), among keys starting with
    /// <paramref name="fuzzyNamespace"/>.
    /// </summary>
    bool Contains(string src, double? fuzzyMatchThreshold = null, string? fuzzyNamespace = null, bool rejectGrowingText = true);

    /// <summary>Stores the translated pairs; a later pair replaces an earlier one of the same source.</summary>
    void AddRange(IEnumerable<(string Src, string Dst)> pairs);

    /// <summary>The cached translation of <paramref name="src"/>, or an empty string.</summary>
    string Get(string src);
}

/// <summary>Sets the overlay colours of the text rectangles from the captured image.</summary>
public interface IColorModule
{
    /// <summary>Returns the rectangles with their foreground and background colours set.</summary>
    ValueTask<IEnumerable<TextRect>> ConvertColorAsync(SoftwareBitmap bitmap, IEnumerable<TextRect> texts);
}
