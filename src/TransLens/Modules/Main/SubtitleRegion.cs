#nullable enable

using System;

namespace TransLens.Modules.Main;

internal readonly record struct SubtitleRegion(double X, double Y, double Width, double Height)
{
    public double Bottom => Y + Height;

    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Keeps the origin within 0 to 0.99 and trims the size to stay inside 1. For example, X 0.95
    /// with Width 0.2 gives a width of 0.05.
    /// </summary>
    public SubtitleRegion Clamp()
    {
        var x = Math.Clamp(X, 0d, 0.99d);
        var y = Math.Clamp(Y, 0d, 0.99d);
        var width = Math.Clamp(Width, 0d, 1d - x);
        var height = Math.Clamp(Height, 0d, 1d - y);
        return new SubtitleRegion(x, y, width, height);
    }
}
