/*
 * Copies a region's text, geometry and colours into a flat record with From, then rebuilds a
 * TextRect from those stored values with CreateTextRect. Doubles, strings and Color values are
 * copied as values, so later changes to the region's text object do not alter the slot.
 */
using System.Drawing;

namespace TransLens.Modules.Main;

/// <summary>
/// Captures the source-visible identity and display geometry needed before a
/// background translation is applied to a normal-page region.
/// </summary>
internal sealed record NormalPageDisplaySlot(
    NormalPageDisplayRegionIdentity Identity,
    string SourceText,
    string Context,
    double X,
    double Y,
    double Width,
    double Height,
    double FontSize,
    double Angle,
    bool MultiLine,
    Color Foreground,
    Color Background,
    string ExistingTranslation)
{
    /// <summary>
    /// From casts region.Text to TextInfo to read SourceText, Context and TranslatedText. If Text
    /// is any other type, the cast throws InvalidCastException.
    /// </summary>
    internal static NormalPageDisplaySlot From(NormalPageDisplayRegion region) => new(
        region.Identity,
        ((TextInfo)region.Text).SourceText,
        ((TextInfo)region.Text).Context,
        region.Text.X,
        region.Text.Y,
        region.Text.Width,
        region.Text.Height,
        region.Text.FontSize,
        region.Text.Angle,
        region.Text.MultiLine,
        region.Text.Foreground,
        region.Text.Background,
        ((TextInfo)region.Text).TranslatedText);

    internal TextRect CreateTextRect(string translatedText)
    {
        ArgumentNullException.ThrowIfNull(translatedText);
        // The source text, position, size, font and colours come from the slot. Only
        // TranslatedText comes from the argument, so the new rect is drawn where the original
        // region was.
        return new TextRect(
            SourceText,
            X,
            Y,
            Width,
            Height,
            FontSize,
            MultiLine,
            Foreground,
            Background)
        {
            Angle = Angle,
            MaxWidth = Width,
            Context = Context,
            TranslatedText = translatedText
        };
    }
}
