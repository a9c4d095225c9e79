/*
 * Wraps an enum value with display text that is worked out once in the constructor, so later
 * culture changes do not update it.
 */
using System.Reflection;
using TransLens.ComponentModel;

namespace TransLens.Modules.Settings;

internal record EnumItem<TEnum> where TEnum : Enum
{
    public EnumItem(TEnum Value)
    {
        this.Value = Value;

        var field = typeof(TEnum).GetField(Value.ToString()!);
        // Tries the member's localized description attribute first, then the enum's resources
        // keyed by member name in the current UI culture, then the bare name.
        Display = field?.GetCustomAttribute<LocalizedDescriptionAttribute>()?.Description
                  ?? ResourceUtility.GetResourceManager(typeof(TEnum))?.GetString(
                      Value.ToString()!,
                      System.Globalization.CultureInfo.CurrentUICulture
                  ) ?? Value.ToString()!;
    }

    public TEnum Value { get; init; }
    public string Display { get; }

    public void Deconstruct(out TEnum Value)
    {
        Value = this.Value;
    }
}
