/*
 * Subclasses ResourceManager so that, unless the current UI language is Japanese, lookups that
 * reach the neutral level are served from an English satellite assembly instead. Both constructors
 * apply this change right after the base constructor has run.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

namespace TransLens;

public class CustomResourceManager : ResourceManager
{
    /// <summary>
    /// UnsafeAccessor writes private ResourceManager fields by name, so these names must match the
    /// runtime's private fields.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_neutralResourcesCulture")]
    private extern static ref CultureInfo GetNeutralResourcesCulture(ResourceManager c);

    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_fallbackLoc")]
    private extern static ref UltimateResourceFallbackLocation GetFallbackLoc(ResourceManager c);

    public CustomResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
    {
        InitializeCultureFallback();
    }

    public CustomResourceManager(Type resourceSource) : base(resourceSource)
    {
        InitializeCultureFallback();
    }

    private void InitializeCultureFallback()
    {
        var cultureName = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (cultureName != "ja")
        {
            // Setting en as neutral culture with Satellite location makes fallback load the en
            // satellite rather than main-assembly resources.
            GetNeutralResourcesCulture(this) = CultureInfo.GetCultureInfo("en");
            GetFallbackLoc(this) = UltimateResourceFallbackLocation.Satellite;
        }
    }
}
