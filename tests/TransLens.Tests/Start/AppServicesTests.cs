/*
 * The service provider the app, the example and these tests build through AppServices: the
 * translator the settings select (found by PluginProvider beside the app) translating against the
 * LLM stand-in, the env-check detectors, the validators behind the validation dialog, the log
 * window following the logger, and the error report's text.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TransLens.EnvCheck;
using TransLens.Modules;
using TransLens.Modules.EnvCheck;
using TransLens.Modules.ErrorReport;
using TransLens.Modules.LogView;
using TransLens.Modules.Validate;
using TransLens.Stores;
using TransLens.Tests.LLMPlugin;

namespace TransLens.Tests.Start;

/// <summary>
/// xUnit builds a fresh instance for each test and disposes it afterwards, so each test gets its
/// own settings file and Dispose removes it.
/// </summary>
public sealed class AppServicesTests : IDisposable
{
    /// <summary>
    /// The N-formatted Guid makes the file name unique per instance, so tests running in parallel
    /// never share a settings file.
    /// </summary>
    private readonly string settingsPath = Path.Combine(Path.GetTempPath(), $"translens-settings-{Guid.NewGuid():N}.json");

    /// <summary>
    /// File.Delete does not throw when the file is absent, so a test that never calls Provider
    /// still disposes cleanly.
    /// </summary>
    public void Dispose() => File.Delete(settingsPath);

    /// <summary>The app's provider over the shipped defaults and a user settings.json holding <paramref name="json"/>.</summary>
    private ServiceProvider Provider(string json = "{}")
    {
        // The file is written before the configuration is built, so the build sees this call's
        // JSON; a later call in the same test overwrites it.
        File.WriteAllText(settingsPath, json);
        var configuration = new ConfigurationBuilder().AddTransLensSettings(settingsPath).Build();
        // The caller owns the returned provider and disposes it with using.
        return new ServiceCollection().AddTransLens(configuration).BuildServiceProvider();
    }

    [Fact]
    public async Task The_selected_translator_is_the_plugin_found_beside_the_app_and_translates()
    {
        using var server = new LlmStandIn();
        // With $$ only doubled braces interpolate, so the single braces stay literal JSON.
        using var provider = Provider($$"""
            {
              "TargetSettings": { "SelectedPlugins": { "ITranslateModule": "LLMTranslator" } },
              "LLMOptions": {
                "Provider": "ThirdParty",
                "Profiles": { "ThirdParty": { "Model": "{{LlmStandIn.Model}}", "ApiKey": "{{LlmStandIn.ApiKey}}", "Endpoint": "http://127.0.0.1:{{server.Port}}/v1" } }
              }
            }
            """);
        using var scope = provider.CreateScope();

        var translator = scope.ServiceProvider.GetRequiredService<ITranslateModule>();

        // The full type name pins the exact plugin class that the selected name resolved to.
        Assert.Equal("TransLens.Plugin.LLMPlugin.LLMTranslator", translator.GetType().FullName);
        Assert.Equal(["你好 世界", "打开 文件"], await translator.TranslateAsync([new TextInfo("Hello world"), new TextInfo("Open file")]));
    }

    [Fact]
    public void A_window_opened_on_a_target_gets_that_targets_saved_translator_and_language()
    {
        // The defaults set both languages, while notepad overrides only the translator and the
        // source language.
        using var provider = Provider("""
            {
              "TargetSettings": { "Language": { "Source": "en", "Target": "zh-Hans" } },
              "Targets": { "notepad": { "SelectedPlugins": { "ITranslateModule": "BergamotTranslator" }, "Language": { "Source": "ja" } } }
            }
            """);
        var store = provider.GetRequiredService<IProcessInfoStore>();

        // This scope is created before any target is current, so it sees the defaults;
        // LLMTranslator comes from the shipped defaults, as these settings name no translator.
        using (var defaults = provider.CreateScope())
            Assert.Equal("LLMTranslator", defaults.ServiceProvider.GetRequiredService<IOptionsSnapshot<TargetSettings>>().Value.SelectedPlugins["ITranslateModule"]);

        // Setting Current before the next scope is created is what makes that scope resolve
        // notepad's settings.
        store.Current = new ProcessInfo(42, 7, "notepad", "记事本");
        using var scope = provider.CreateScope();
        Assert.Equal("BergamotTranslator", scope.ServiceProvider.GetRequiredService<ITranslateModule>().Name);
        var language = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<LanguageOptions>>().Value;
        // Source ja comes from the notepad override; Target, which notepad does not set, falls
        // back to the defaults' zh-Hans.
        Assert.Equal(("ja", "zh-Hans"), (language.Source, language.Target));
    }

    [Fact]
    public void The_registered_detectors_are_the_ones_the_check_expects()
    {
        using var provider = Provider();

        var ids = provider.GetServices<IEnvironmentDetector>().Select(detector => detector.Id);

        // Ordering both sides ignores registration order but still catches a missing, extra or
        // duplicated id.
        Assert.Equal(EnvironmentCheckService.ExpectedDetectorIds.Order(), ids.Order());
    }

    [Fact]
    public void Validation_reports_a_language_conflict_and_an_unusable_model_root()
    {
        using var provider = Provider("""{ "CommonSettings": { "ModelStorageRoot": "/" } }""");
        // The collection initializer adds to the dictionary TargetSettings already holds.
        var settings = new TargetSettings { SelectedPlugins = { ["ITranslateModule"] = "BergamotTranslator" } };
        // The chained assignment sets source and target to the same language, which is the
        // conflict.
        settings.Language.Source = settings.Language.Target = "en";

        // The results are ready when the constructor returns, with no further call.
        var viewModel = new ValidateViewModel(null!, provider.GetServices<ITargetSettingsValidator>(), settings, NullLogger<ValidateViewModel>.Instance);

        // Both results are failures, as the next assertion lists two titles.
        Assert.Equal(2, viewModel.Results.Count);
        // The titles appear in order: the language conflict first, then the model root.
        Assert.Equal(["语言设置冲突", "模型目录不可用"], viewModel.Failures.Select(failure => failure.Title));

        // Changing the target clears the conflict, and a provider over the shipped defaults clears
        // the model root, so no failure remains.
        settings.Language.Target = "zh-Hans";
        using var valid = Provider();
        Assert.Empty(new ValidateViewModel(null!, valid.GetServices<ITargetSettingsValidator>(), settings, NullLogger<ValidateViewModel>.Instance).Failures);
    }

    [Fact]
    public void The_log_window_shows_what_was_logged_before_and_after_it_opened()
    {
        using var provider = Provider();
        var logger = provider.GetRequiredService<ILogger<AppServicesTests>>();
        logger.LogInformation("before");
        // Debug is below the logging level, so this entry never reaches the store.
        logger.LogDebug("below the level");

        // The view model is created after "before" was logged and still lists it, so the store
        // keeps earlier entries as well as new ones.
        using var viewModel = new LogViewModel(provider.GetService<ILogStore>(), null, null);
        logger.LogWarning("after");

        // The entries hold the earlier and the later entry in logging order, and none at Debug.
        Assert.Equal([("before", LogLevel.Information), ("after", LogLevel.Warning)], viewModel.Entries.Select(entry => (entry.Message, entry.Level)));
        // The category ends with the class name, as ILogger<T> uses the type's full name.
        Assert.EndsWith(nameof(AppServicesTests), viewModel.Entries[0].Category);
    }

    [Fact]
    public void The_error_report_holds_the_message_exception_target_and_image()
    {
        // HasImage stays false although an image path is given; the path appears only in the
        // report text.
        var viewModel = new ErrorReportViewModel(null, null, "翻译失败", new InvalidOperationException("boom"), "notepad", "/tmp/last.png");

        Assert.Contains("消息: 翻译失败", viewModel.ReportText);
        Assert.Contains("目标: notepad", viewModel.ReportText);
        Assert.Contains("截图: /tmp/last.png", viewModel.ReportText);
        // The exception appears in the text as its type's full name followed by its message.
        Assert.Contains("System.InvalidOperationException: boom", viewModel.ReportText);
        Assert.False(viewModel.HasImage);
    }
}
