/*
 * The app's registrations that do not need WPF, in one place, so that the app, the example and the
 * tests build the very same service provider: settings from the user's settings.json over the
 * shipped appsettings.json (section name = option type name; a target's settings are TargetSettings
 * with its Targets:<name> section over them, read by TargetSettingsSetup, the language among them),
 * logging to the rolling files and to the log window's store, the modules (capture and OCR among
 * them), the plug-ins PluginProvider finds beside the app with the translator the settings select,
 * the environment check with its detectors, the stores, the target-window tracking (process
 * families, popups, overlay windows, hot keys) and the settings validators.
 */
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransLens.EnvCheck;
using TransLens.Logging;
using TransLens.Modules;
using TransLens.Modules.Cache;
using TransLens.Modules.EnvCheck;
using TransLens.Modules.Main;
using TransLens.Modules.Ocr;
using TransLens.Modules.OverlayColor;
using TransLens.Modules.Startup;
using TransLens.Modules.Settings;
using TransLens.Modules.Translate;
using TransLens.Modules.Validate;
using TransLens.Modules.WindowDiscovery;
using TransLens.Stores;
using Weikio.PluginFramework.AspNetCore;

namespace TransLens;

/// <summary>Registers the app's services.</summary>
public static class AppServices
{
    /// <summary>The shipped defaults beside the app.</summary>
    public const string DefaultsFileName = "appsettings.json";

    private static readonly MethodInfo ConfigureOptions = typeof(OptionsConfigurationServiceCollectionExtensions)
        .GetMethod(nameof(OptionsConfigurationServiceCollectionExtensions.Configure), [typeof(IServiceCollection), typeof(IConfiguration)])!;

    /// <summary>Adds the shipped defaults and, over them, the user's settings file (reloaded when it changes).</summary>
    public static IConfigurationBuilder AddTransLensSettings(this IConfigurationBuilder builder, string? userSettingsPath = null) => builder
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, DefaultsFileName), optional: false)
        .AddJsonFile(userSettingsPath ?? PathUtility.UserSettings, optional: true, reloadOnChange: true);

    /// <summary>Registers everything but the views on <paramref name="configuration"/>.</summary>
    public static IServiceCollection AddTransLens(this IServiceCollection services, IConfiguration configuration)
    {
        services.TryAddSingleton(configuration);
        var plugins = new PluginProvider();
        services.AddSingleton(plugins);

        // Options: one section per type; the plug-ins' settings are found like their modules.
        Type[] optionTypes =
        [
            typeof(TargetSettings), typeof(UserSettings), typeof(CommonSettings), typeof(BasicOcrParam),
            typeof(CacheParam), typeof(CustomTranslationParam), .. plugins.GetTypes<IPluginParam>(),
        ];
        foreach (var type in optionTypes.Distinct())
            ConfigureOptions.MakeGenericMethod(type).Invoke(null, [services, configuration.GetSection(type.Name)]);
        services.AddSingleton<IConfigureOptions<TargetSettings>, TargetSettingsSetup>();
        // The unnamed target settings, and the language, are those of the target the next
        // translation window opens on (its Targets:<name> section over the defaults).
        services.AddOptions<TargetSettings>().Configure<IProcessInfoStore>((settings, store) =>
            new TargetSettingsSetup(configuration).Configure(store.Current?.Name, settings));
        services.AddOptions<LanguageOptions>().Configure<IOptionsSnapshot<TargetSettings>>((language, target) =>
        {
            (language.Source, language.Target) = (target.Value.Language.Source, target.Value.Language.Target);
            if (target.Value.Language.IsSourceAutoDetectConfigured)
                language.IsSourceAutoDetect = target.Value.Language.IsSourceAutoDetect;
        });

        // Logging: the rolling files and the log window.
        services.AddSingleton<ILogStore, LogStore>();
        services.AddLogging(logging => logging.AddConfiguration(configuration.GetSection("Logging")));
        services.AddSingleton<ILoggerProvider>(_ => new RollingFileLoggerProvider(PathUtility.DiagnosticsDir));
        services.AddSingleton<ILoggerProvider>(provider => new InMemoryLoggerProvider(provider.GetRequiredService<ILogStore>()));

        // Modules: each translation window gets its own, as they keep per-window state.
        services.AddTransient<ICacheModule, InMemoryCache>();
        AddSelected<IColorModule>(services, [typeof(EmptyColorModule), typeof(TransparentColorModule)]);
        services.AddTransient<IFilterModule, ProperNounFilter>();
        services.AddTransient<IFilterModule, SameLanguageFilter>();
        services.AddTransient<IFilterModule, FixedSourceLanguageFilter>();
        services.AddTransient<IFilterModule, CustomTranslationFilterModule>();
        AddSelected<ITranslateModule>(services, plugins.GetTypes<ITranslateModule>());
        services.AddOcrAndCapture();

        // Environment check: each run resolves its detectors afresh.
        services.AddTransient<EnvironmentCheckService>();
        services.AddTransient<IEnvironmentCheck, ScopedEnvironmentCheck>();
        services.AddTransient<IEnvironmentDetector, DataDirDetector>();
        services.AddTransient<IEnvironmentDetector, LicenseDetector>();
        foreach (var detector in plugins.GetTypes<IEnvironmentDetector>())
            services.AddTransient(typeof(IEnvironmentDetector), detector);

        // Stores, window tracking and validators.
        services.AddSingleton<IProcessInfoStore, ProcessInfoStore>();
        services.AddSingleton<TargetWindowFamilyCoordinator>();
        services.AddSingleton<LearnedPopupStore>();
        services.AddSingleton<PopupWatcher>();
        services.AddSingleton<PopupTracker>();
        services.AddSingleton<OverlayWindowOcclusionPolicy>();
        services.AddTransient<OverlayTargetWatch>();
        services.AddSingleton<ApplicationHotKeyService>();
        services.AddSingleton<MainWindowModule>();
        services.AddSingleton<IMainWindowModule>(provider => provider.GetRequiredService<MainWindowModule>());
        services.AddTransient<ITargetSettingsValidator, LanguageConflictValidator>();
        // One model-root validator, so that the root the settings dialog saves reaches the validation.
        services.AddSingleton<ITargetSettingsValidator, ModelStorageRootValidator>();
        return services;
    }

    /// <summary>
    /// Registers <typeparamref name="TContract"/> as the candidate that TargetSettings.SelectedPlugins
    /// names under the contract's name, or the first candidate when it names none of them.
    /// </summary>
    private static void AddSelected<TContract>(IServiceCollection services, IReadOnlyList<Type> candidates)
        where TContract : class
    {
        foreach (var type in candidates)
            services.TryAddScoped(type);
        services.AddScoped(provider =>
        {
            var name = provider.GetRequiredService<IOptionsSnapshot<TargetSettings>>().Value.SelectedPlugins.GetValueOrDefault(typeof(TContract).Name);
            var type = candidates.FirstOrDefault(candidate => candidate.Name == name) ?? candidates.FirstOrDefault()
                ?? throw new InvalidOperationException($"没有找到 {typeof(TContract).Name} 插件。");
            return (TContract)provider.GetRequiredService(type);
        });
    }
}
