/*
 * Holds value-typed identities for display regions. The record structs compare field by field, so
 * two regions with the same normalized text, integer geometry, font size, angle and line mode get
 * equal keys.
 */
namespace TransLens.Modules.Main;

internal readonly record struct NormalPageDisplayRegionKey(
    string NormalizedSourceText,
    long X,
    long Y,
    long Width,
    long Height,
    long FontSize,
    long Angle,
    bool MultiLine);

/// <summary>
/// Occurrence and IsAmbiguous also count toward equality, so identities that share a key still
/// differ when either of these differs.
/// </summary>
internal readonly record struct NormalPageDisplayRegionIdentity(
    NormalPageDisplayRegionKey Key,
    int Occurrence,
    bool IsAmbiguous);

internal sealed class NormalPageDisplayRegion
{
    public NormalPageDisplayRegion(NormalPageDisplayRegionIdentity identity, TextRect text)
    {
        Identity = identity;
        Text = text;
    }

    public NormalPageDisplayRegionIdentity Identity { get; }
    public TextRect Text { get; }
}
