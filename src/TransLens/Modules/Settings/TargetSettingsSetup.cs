/*
 * Binds the settings of a translation target from configuration. settings.json keeps the defaults
 * under "TargetSettings" and each target's own settings under "Targets:<target>"; the options of a
 * target are the defaults overlaid with its own section, and the unnamed options are the defaults.
 * Registered as IConfigureOptions<TargetSettings>, so IOptionsSnapshot<TargetSettings>.Get(target)
 * reads them. The auto-detect flag counts as configured only where settings.json holds it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace TransLens.Modules.Settings;

/// <summary>Binds <see cref="TargetSettings"/> by target name.</summary>
public sealed class TargetSettingsSetup(IConfiguration configuration) : IConfigureNamedOptions<TargetSettings>
{
    /// <summary>The section that holds one section per target.</summary>
    public const string TargetsSection = "Targets";

    /// <summary>Binds the defaults, then the section of target <paramref name="name"/> over them.</summary>
    public void Configure(string? name, TargetSettings options)
    {
        IConfigurationSection[] sections = string.IsNullOrEmpty(name)
            ? [configuration.GetSection(nameof(TargetSettings))]
            : [configuration.GetSection(nameof(TargetSettings)), configuration.GetSection(ConfigurationPath.Combine(TargetsSection, name))];
        foreach (var section in sections)
        {
            section.Bind(options);
        }

        // The binder sets every bool property, saved or not; only a saved auto-detect flag counts as configured.
        var language = new LanguageOptions { Source = options.Language.Source, Target = options.Language.Target };
        if (sections.Any(section => section.GetSection("Language:IsSourceAutoDetect").Exists()))
        {
            language.IsSourceAutoDetect = options.Language.IsSourceAutoDetect;
        }
        options.Language = language;
    }

    /// <summary>Binds the defaults.</summary>
    public void Configure(TargetSettings options) => Configure(Options.DefaultName, options);
}
