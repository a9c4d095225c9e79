/*
 * The settings dialog's view model on a settings.json the test writes: loading a target's
 * settings, switching the translator from the LLM plug-in to Bergamot (both found by
 * PluginProvider beside the tests), saving and reading the file back through the options binding;
 * and a source equal to the target blocking the save.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TransLens.Modules.Cache;
using TransLens.Modules.Main;
using TransLens.Modules.Settings;
using TransLens.Modules.Validate;
using Weikio.PluginFramework.AspNetCore;

namespace TransLens.Tests.Settings;

public sealed class AllSettingsViewModelTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("translens-settings-").FullName;
    private readonly FakePresentation presentation = new();
    private readonly FakeMainWindow mainWindow = new();

    private string SettingsPath => Path.Combine(dir, "settings.json");

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>The source/target check the validation dialog runs, through the policy's own rule.</summary>
    private sealed class ConflictValidator : ITargetSettingsValidator
    {
        public ValidateResult Validate(TargetSettings settings) =>
            TranslationLanguageSelectionPolicy.HasSourceTargetConflict(
                settings.SelectedPlugins.GetValueOrDefault(AllSettingsViewModel.TranslateModuleKey)!, settings.Language)
                ? ValidateResult.Invalid("翻译语言", "源语言与目标语言相同。")
                : ValidateResult.Valid;
    }

    /// <summary>Runs the validators where the app opens the validation dialog, and records the dialog's close.</summary>
    private sealed class FakePresentation : IPresentationService
    {
        public bool? ClosedWith { get; private set; }

        public Task<IReadOnlyList<ValidateResult>> OpenValidateAsync(TargetSettings settings) =>
            Task.FromResult<IReadOnlyList<ValidateResult>>([new ConflictValidator().Validate(settings)]);

        public Task CloseDialogAsync(bool dialogResult, object? window = null)
        {
            ClosedWith = dialogResult;
            return Task.CompletedTask;
        }
    }

    private sealed class FakeMainWindow : IMainWindowModule
    {
        public List<string> Applied { get; } = [];

        public Task ApplySettingsAsync(string target)
        {
            Applied.Add(target);
            return Task.CompletedTask;
        }
    }

    /// <summary>The app's configuration and options over the test's settings.json.</summary>
    private ServiceProvider BuildProvider()
    {
        var configuration = new ConfigurationBuilder().AddJsonFile(SettingsPath, optional: true).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<IConfigureOptions<TargetSettings>, TargetSettingsSetup>();
        services.Configure<CacheParam>(configuration.GetSection(nameof(CacheParam)));
        return services.BuildServiceProvider();
    }

    private AllSettingsViewModel Open(IServiceProvider provider, string target, bool? applyMode)
    {
        AllSettingsViewModel.SettingsPath = SettingsPath;
        return new AllSettingsViewModel(
            new PluginProvider(AppContext.BaseDirectory), null!, provider, null!, null!, null!, presentation, null!,
            provider.GetRequiredService<IConfiguration>(), [], mainWindow, null!,
            NullLogger<AllSettingsViewModel>.Instance, target, applyMode);
    }

    [Fact]
    public async Task TargetSwitchedFromLlmToBergamotIsSavedAndReadBackThroughTheOptions()
    {
        File.WriteAllText(SettingsPath, """
            {
              "TargetSettings": { "SelectedPlugins": { "ITranslateModule": "LLMTranslator" }, "Language": { "Source": "ja", "Target": "zh-Hans" } },
              "Targets": { "notepad": { "Language": { "Target": "en" } } },
              "Other": { "Kept": "yes" }
            }
            """);
        using var provider = BuildProvider();
        var vm = Open(provider, "notepad", applyMode: true);

        // The legacy options never set auto-detect: the LLM turns it on, keeping "ja" to fall back to.
        Assert.Equal("LLMTranslator", vm.SelectedTranslator?.Name);
        Assert.Equal(TranslationLanguageSelectionPolicy.AutoDetectSelection, vm.SourceSelection);
        Assert.Equal("en", vm.TargetLanguage);
        Assert.Contains(vm.Sections, section => section.Settings.GetType().Name == "LLMOptions");
        Assert.Equal(true, (bool?)JsonNode.Parse(File.ReadAllText(SettingsPath))!["Targets"]!["notepad"]!["Language"]!["IsSourceAutoDetect"]);

        vm.SelectedTranslator = vm.Translators.Single(item => item.Name == "BergamotTranslator");

        Assert.Equal("ja", vm.SourceSelection);
        Assert.DoesNotContain(vm.SourceLanguages, item => item.Name == TranslationLanguageSelectionPolicy.AutoDetectSelection);
        Assert.DoesNotContain(vm.Sections, section => section.Settings.GetType().Name == "LLMOptions");
        vm.Sections.Select(section => section.Settings).OfType<CacheParam>().Single().FuzzyMatchThreshold = 0.75;

        Assert.True(await vm.SaveAsync());
        Assert.True(presentation.ClosedWith);
        Assert.Equal(["notepad"], mainWindow.Applied);

        using var readBack = BuildProvider();
        using var scope = readBack.CreateScope();
        var saved = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<TargetSettings>>().Get("notepad");
        Assert.Equal("BergamotTranslator", saved.SelectedPlugins["ITranslateModule"]);
        Assert.Equal(("ja", "en", false, true), (saved.Language.Source, saved.Language.Target, saved.Language.IsSourceAutoDetect, saved.Language.IsSourceAutoDetectConfigured));
        var defaults = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<TargetSettings>>().Value;
        Assert.Equal(("LLMTranslator", "zh-Hans"), (defaults.SelectedPlugins["ITranslateModule"], defaults.Language.Target));
        Assert.Equal(0.75, scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<CacheParam>>().Value.FuzzyMatchThreshold);
        Assert.Equal("yes", readBack.GetRequiredService<IConfiguration>()["Other:Kept"]);
    }

    [Fact]
    public async Task SourceEqualToTargetBlocksTheSave()
    {
        var json = """
            { "TargetSettings": { "SelectedPlugins": { "ITranslateModule": "LLMTranslator" }, "Language": { "Source": "en", "Target": "en", "IsSourceAutoDetect": false } } }
            """;
        File.WriteAllText(SettingsPath, json);
        using var provider = BuildProvider();
        var vm = Open(provider, string.Empty, applyMode: false);
        Assert.Equal("en", vm.SourceSelection);

        Assert.False(await vm.SaveAsync());

        Assert.Contains("源语言与目标语言相同", vm.Message);
        Assert.Null(presentation.ClosedWith);
        Assert.Equal(json, File.ReadAllText(SettingsPath));
    }
}
