/*
 * The settings dialog's view model on the app's service provider (AppServices) over a settings.json
 * the test writes: loading a target's settings, switching the translator from the LLM plug-in to
 * Bergamot (both found by PluginProvider beside the tests), saving and reading the file back
 * through the app's options; and a source equal to the target blocking the save through the
 * registered validators; the hot key's dialog (no mode, a target) on the general tab applying its
 * save; a saved bad model folder corrected in the dialog; the window kind and the popup learning
 * saved and read back.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Kamishibai;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TransLens.Modules.Cache;
using TransLens.Modules.Main;
using TransLens.Modules.Settings;
using TransLens.Modules.Validate;
using TransLens.Stores;
using Weikio.PluginFramework.AspNetCore;
using Wpf.Ui.Controls;

namespace TransLens.Tests.Settings;

public sealed class AllSettingsViewModelTests : IDisposable
{
    /// <summary>
    /// A temporary folder per test holds settings.json; Dispose deletes it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("translens-settings-").FullName;
    private readonly FakePresentation presentation;
    private readonly FakeMainWindow mainWindow = new();

    /// <summary>
    /// Set by each BuildProvider call. FakePresentation reads it through a lambda only when
    /// validation runs, so it uses the latest provider, which does not exist yet when the
    /// constructor runs.
    /// </summary>
    private ServiceProvider? provider;

    public AllSettingsViewModelTests() => presentation = new(() => provider!.GetServices<ITargetSettingsValidator>());

    private string SettingsPath => Path.Combine(dir, "settings.json");

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>Runs the validators where the app opens the validation dialog, and records the dialog's close.</summary>
    private sealed class FakePresentation(Func<IEnumerable<ITargetSettingsValidator>> validators) : IPresentationService
    {
        /// <summary>
        /// Null until the view model closes the dialog; a blocked save leaves it null.
        /// </summary>
        public bool? ClosedWith { get; private set; }

        /// <summary>
        /// Instead of showing the validation dialog, runs every registered validator on the
        /// settings at once and returns their results.
        /// </summary>
        public Task<IReadOnlyList<ValidateResult>> OpenValidateAsync(TargetSettings settings) =>
            Task.FromResult<IReadOnlyList<ValidateResult>>([.. validators().Select(validator => validator.Validate(settings))]);

        public Task CloseDialogAsync(bool dialogResult, object? window = null)
        {
            ClosedWith = dialogResult;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The members below are not used on these tests' paths and throw if called.
        /// </summary>
        public Task<IWindow> OpenLogWindowAsync(object? owner = null, OpenWindowOptions? options = null) => throw new NotSupportedException();

        public Task<IWindow> OpenCaptureMainWindowAsync(object? owner = null, OpenWindowOptions? options = null) => throw new NotSupportedException();

        public Task<IWindow> OpenOverlayMainWindowAsync(object? owner = null, OpenWindowOptions? options = null) => throw new NotSupportedException();

        public Task<bool> OpenErrorReportDialogAsync(string message, Exception ex, string target, string lastImagePath, object? owner = null, OpenDialogOptions? options = null) => throw new NotSupportedException();

        public Task<bool> OpenAllSettingsDialogAsync(string target, bool? applyMode, object? owner = null, OpenDialogOptions? options = null) => throw new NotSupportedException();

        public Task<bool> OpenEnvCheckDialogAsync(object? owner = null, OpenDialogOptions? options = null) => throw new NotSupportedException();

        public Task<MessageBoxResult> ShowMessageAsync(MessageContext context, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Records each target passed to ApplySettingsAsync, so a test can check which target a save
    /// applied to.
    /// </summary>
    private sealed class FakeMainWindow : IMainWindowModule
    {
        public List<string> Applied { get; } = [];

        public ObservableCollection<WindowInfo> Windows { get; } = [];

        public Task<WindowInfo> OpenTranslationAsync(ProcessInfo target) => throw new NotSupportedException();

        public Task ApplySettingsAsync(string target)
        {
            Applied.Add(target);
            return Task.CompletedTask;
        }
    }

    /// <summary>The app's service provider over the shipped defaults and the test's settings.json.</summary>
    private ServiceProvider BuildProvider() => provider =
        new ServiceCollection().AddTransLens(new ConfigurationBuilder().AddTransLensSettings(SettingsPath).Build()).BuildServiceProvider();

    private AllSettingsViewModel Open(IServiceProvider provider, string target, bool? applyMode)
    {
        // SettingsPath is static, so it is set before each construction to make the view model
        // read and write this test's file.
        AllSettingsViewModel.SettingsPath = SettingsPath;
        return new AllSettingsViewModel(
            provider.GetRequiredService<PluginProvider>(), null!, provider, null!, null!, null!, presentation, null!,
            provider.GetRequiredService<IConfiguration>(), provider.GetServices<ITargetSettingsValidator>(), mainWindow, null!,
            NullLogger<AllSettingsViewModel>.Instance, target, applyMode);
    }

    [Fact]
    public async Task TargetSwitchedFromLlmToBergamotIsSavedAndReadBackThroughTheOptions()
    {
        // The defaults select the LLM plug-in with ja to zh-Hans; the notepad section overrides
        // only the target, to en. "Other" is a key the app does not use, checked at the end to
        // survive the save.
        File.WriteAllText(SettingsPath, """
            {
              "TargetSettings": { "SelectedPlugins": { "ITranslateModule": "LLMTranslator" }, "Language": { "Source": "ja", "Target": "zh-Hans" } },
              "Targets": { "notepad": { "Language": { "Target": "en" } } },
              "Other": { "Kept": "yes" }
            }
            """);
        using var appProvider = BuildProvider();
        var vm = Open(appProvider, "notepad", applyMode: true);

        // The legacy options never set auto-detect: the LLM turns it on, keeping "ja" to fall back to.
        Assert.Equal("LLMTranslator", vm.SelectedTranslator?.Name);
        Assert.Equal(TranslationLanguageSelectionPolicy.AutoDetectSelection, vm.SourceSelection);
        Assert.Equal("en", vm.TargetLanguage);
        Assert.Contains(vm.Sections, section => section.Settings.GetType().Name == "LLMOptions");
        // Opening the dialog has already written IsSourceAutoDetect true into the notepad section
        // of the file, before any save.
        Assert.Equal(true, (bool?)JsonNode.Parse(File.ReadAllText(SettingsPath))!["Targets"]!["notepad"]!["Language"]!["IsSourceAutoDetect"]);

        // Choosing Bergamot brings the source back to the stored "ja", drops the auto-detect
        // choice and removes the LLM options section.
        vm.SelectedTranslator = vm.Translators.Single(item => item.Name == "BergamotTranslator");

        Assert.Equal("ja", vm.SourceSelection);
        Assert.DoesNotContain(vm.SourceLanguages, item => item.Name == TranslationLanguageSelectionPolicy.AutoDetectSelection);
        Assert.DoesNotContain(vm.Sections, section => section.Settings.GetType().Name == "LLMOptions");
        // A cache option is changed in the dialog to check that its section is saved as well.
        vm.Sections.Select(section => section.Settings).OfType<CacheParam>().Single().FuzzyMatchThreshold = 0.75;

        // With applyMode true, a successful save closes the dialog with true and applies the
        // settings to notepad.
        Assert.True(await vm.SaveAsync());
        Assert.True(presentation.ClosedWith);
        Assert.Equal(["notepad"], mainWindow.Applied);

        using var readBack = BuildProvider();
        using var scope = readBack.CreateScope();
        // The named options for "notepad" read the target's section laid over the defaults.
        var saved = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<TargetSettings>>().Get("notepad");
        Assert.Equal("BergamotTranslator", saved.SelectedPlugins["ITranslateModule"]);
        // IsSourceAutoDetectConfigured is true because the save records an explicit choice of
        // false.
        Assert.Equal(("ja", "en", false, true), (saved.Language.Source, saved.Language.Target, saved.Language.IsSourceAutoDetect, saved.Language.IsSourceAutoDetectConfigured));
        var defaults = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<TargetSettings>>().Value;
        // The default section still holds the LLM plug-in and zh-Hans: the save changed only
        // notepad's section.
        Assert.Equal(("LLMTranslator", "zh-Hans"), (defaults.SelectedPlugins["ITranslateModule"], defaults.Language.Target));
        Assert.Equal(0.75, scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<CacheParam>>().Value.FuzzyMatchThreshold);
        // The key the app does not use is kept in the rewritten file.
        Assert.Equal("yes", readBack.GetRequiredService<IConfiguration>()["Other:Kept"]);
    }

    [Fact]
    public async Task SourceEqualToTargetBlocksTheSave()
    {
        // Auto-detect is off, so the fixed source "en" is the language compared with the target
        // "en".
        var json = """
            { "TargetSettings": { "SelectedPlugins": { "ITranslateModule": "LLMTranslator" }, "Language": { "Source": "en", "Target": "en", "IsSourceAutoDetect": false } } }
            """;
        File.WriteAllText(SettingsPath, json);
        using var appProvider = BuildProvider();
        // An empty target edits the default settings rather than a target's.
        var vm = Open(appProvider, string.Empty, applyMode: false);
        Assert.Equal("en", vm.SourceSelection);

        Assert.False(await vm.SaveAsync());

        Assert.Contains("源语言与目标语言相同", vm.Message);
        Assert.Null(presentation.ClosedWith);
        // A failed validation leaves the file unchanged, byte for byte.
        Assert.Equal(json, File.ReadAllText(SettingsPath));
    }

    [Fact]
    public async Task TheHotKeysDialogOnATargetOpensOnTheGeneralTabAndApplies()
    {
        using var appProvider = BuildProvider();
        // With no mode and no target the dialog opens on the model tab; given a target, it opens
        // on tab 0, the general tab.
        Assert.Equal(AllSettingsViewModel.ModelTabIndex, Open(appProvider, string.Empty, applyMode: null).SelectedTabIndex);
        var vm = Open(appProvider, "notepad", applyMode: null);

        Assert.Equal(0, vm.SelectedTabIndex);
        // Even with applyMode null, saving for a target applies the settings to it.
        Assert.True(await vm.SaveAsync());
        Assert.Equal(["notepad"], mainWindow.Applied);
    }

    [Fact]
    public async Task ASavedBadModelFolderCanBeCorrected()
    {
        // The saved model root "/" is a folder the app treats as unusable.
        File.WriteAllText(SettingsPath, """{ "CommonSettings": { "ModelStorageRoot": "/" } }""");
        using var appProvider = BuildProvider();
        var vm = Open(appProvider, string.Empty, applyMode: null);
        // A folder under the test's directory that has not been created yet; on failure, Message
        // is shown in the assertion.
        vm.ModelStorageRoot = Path.Combine(dir, "models");

        Assert.True(await vm.SaveAsync(), vm.Message);

        using var readBack = BuildProvider();
        Assert.Equal(vm.ModelStorageRoot, readBack.GetRequiredService<IOptions<CommonSettings>>().Value.ModelStorageRoot);
    }

    [Fact]
    public async Task AChangedOverlayFlagIsSavedAndReadBack()
    {
        using var appProvider = BuildProvider();
        var vm = Open(appProvider, "notepad", applyMode: true);
        // Overlay is on by default for a target with no saved section.
        Assert.True(vm.Overlay);
        (vm.Overlay, vm.LearnPopupClasses) = (false, true);

        Assert.True(await vm.SaveAsync());

        using var readBack = BuildProvider();
        using var scope = readBack.CreateScope();
        var targets = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<TargetSettings>>();
        // Overlay off is stored for notepad only, and the defaults keep it on; LearnPopupClasses
        // is read from UserSettings, not from a target's settings.
        Assert.Equal((false, true), (targets.Get("notepad").Overlay, targets.Value.Overlay));
        Assert.True(readBack.GetRequiredService<IOptions<UserSettings>>().Value.LearnPopupClasses);
    }
}
