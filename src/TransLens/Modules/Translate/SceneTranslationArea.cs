/*
 * One configured scene area, in coordinates normalised to the 0..1 frame.
 */
namespace TransLens.Modules.Translate;

/// <summary>A screen area to translate, as a fraction of the frame; a disabled area counts as empty.</summary>
public readonly record struct SceneTranslationArea(bool Enabled, double X, double Y, double Width, double Height, string Name)
{
    /// <summary>True when the area is disabled or has no width or height, so it is not used.</summary>
    public bool IsEmpty => !Enabled || Width <= 0 || Height <= 0;

    /// <summary>
    /// Caps the origin at 0.99, so at least 1% of room is left, then caps width and height so the
    /// area stays within the frame.
    /// </summary>
    public SceneTranslationArea Clamp()
    {
        var x = Math.Clamp(X, 0d, 0.99d);
        var y = Math.Clamp(Y, 0d, 0.99d);
        return this with { X = x, Y = y, Width = Math.Clamp(Width, 0d, 1d - x), Height = Math.Clamp(Height, 0d, 1d - y) };
    }
}
