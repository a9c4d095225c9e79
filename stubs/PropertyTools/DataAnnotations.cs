/*
 * Stand-in for PropertyTools.DataAnnotations (the PropertyTools library is not served here).
 * Holds only the attributes the settings classes put on their properties, with the parameters
 * they pass; a property grid reads them to pick the editor of each property.
 */
namespace PropertyTools.DataAnnotations;

/// <summary>Edits a number with a slider between <see cref="Minimum"/> and <see cref="Maximum"/>.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SlidableAttribute(double minimum, double maximum, double smallChange = 1, double largeChange = 10, bool snapToTicks = false, double tickFrequency = 1, double smallTick = 0) : Attribute
{
    public double Minimum { get; } = minimum;
    public double Maximum { get; } = maximum;
    public double SmallChange { get; } = smallChange;
    public double LargeChange { get; } = largeChange;
    public bool SnapToTicks { get; } = snapToTicks;
    public double TickFrequency { get; } = smallTick > 0 ? smallTick : tickFrequency;
}

/// <summary>The format string a value is shown with.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FormatStringAttribute(string formatString) : Attribute
{
    public string FormatString { get; } = formatString;
}

/// <summary>Edits a number with up and down buttons.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SpinnableAttribute : Attribute;

/// <summary>Updates the bound value on each key stroke instead of on focus loss.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AutoUpdateTextAttribute : Attribute;

/// <summary>The height of the editor in device-independent pixels.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class HeightAttribute(double height) : Attribute
{
    public double Height { get; } = height;
}

/// <summary>Edits a path to an existing file, with the default extension and the file filter.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class InputFilePathAttribute(string defaultExtension, string filter) : Attribute
{
    public string DefaultExtension { get; } = defaultExtension;
    public string Filter { get; } = filter;
}

/// <summary>How a property with a list of choices is edited.</summary>
public enum SelectorStyle
{
    Auto,
    ComboBox,
}

/// <summary>Picks the <see cref="SelectorStyle"/> of a property.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SelectorStyleAttribute(SelectorStyle selectorStyle) : Attribute
{
    public SelectorStyle SelectorStyle { get; } = selectorStyle;
}
