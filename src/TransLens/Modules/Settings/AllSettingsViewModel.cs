/*
 * View model of the settings dialog. It edits the settings of one target (the empty target edits
 * the defaults): the translator among the plug-ins PluginProvider finds, the source and target
 * language through TranslationLanguageSelectionPolicy, the window kind (overlay or capture window)
 * and pointer behaviour, the settings objects (IPluginParam) of the app and of the selected
 * translator's plug-in, the model storage root, the popup learning mode and the learned popup
 * classes. Save runs the validators, writes settings.json, reloads the configuration and, in apply
 * mode, lets the target's open translation window pick the settings up. Opened with no mode on a
 * target (the hot key on that target's window) it applies too; with no mode and no target (from
 * the environment check) it starts on the model settings.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransLens.Modules.Cache;
using TransLens.Modules.Main;
using TransLens.Modules.Translate;
using TransLens.Modules.Validate;
using TransLens.Stores;
using Weikio.PluginFramework.AspNetCore;
using Wpf.Ui;

namespace TransLens.Modules.Settings;

/// <summary>One settings object shown in a property grid, under its title.</summary>
public sealed record SettingsSection(string Title, object Settings);

/// <summary>Edits and saves the settings of one target.</summary>
public partial class AllSettingsViewModel : ObservableObject
{
    /// <summary>The key of the translator in <see cref="TargetSettings.SelectedPlugins"/>.</summary>
    internal const string TranslateModuleKey = nameof(ITranslateModule);

    /// <summary>The tab of the model settings.</summary>
    internal const int ModelTabIndex = 1;

    /// <summary>The source language used when the saved one is not in the list.</summary>
    private const string DefaultSource = "en";

    /// <summary>The languages offered as source and target.</summary>
    private static readonly LanguageItem[] Languages =
    [
        new("en", "英语"),
        new("ja", "日语"),
        new("ko", "韩语"),
        new("zh-Hans", "简体中文"),
        new("zh-Hant", "繁体中文"),
        new("fr", "法语"),
        new("de", "德语"),
        new("es", "西班牙语"),
        new("ru", "俄语"),
    ];

    private static readonly string[] SupportedSources = [.. Languages.Select(language => language.Name)];

    /// <summary>The app's own settings objects, shown whatever translator is selected.</summary>
    private static readonly Type[] AppParamTypes = [typeof(BasicOcrParam), typeof(CacheParam), typeof(CustomTranslationParam)];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly PluginProvider pluginProvider;
    private readonly IPresentationService presentationService;
    private readonly IConfiguration configuration;
    private readonly IMainWindowModule? mainWindowModule;
    private readonly LearnedPopupStore? learnedPopupStore;
    private readonly ILogger<AllSettingsViewModel> logger;
    private readonly IEnumerable<ITargetSettingsValidator> validators;
    private readonly bool? applyMode;
    private readonly TargetSettings settings = new();
    private readonly Dictionary<Type, object> loadedParams = [];
    private string explicitSource = DefaultSource;
    private bool isAutoDetect;
    private bool isApplyingSelection;

    /// <summary>Loads the settings of <paramref name="target"/>; the dependencies are those PresentationService hands in.</summary>
    public AllSettingsViewModel(
        PluginProvider pluginProvider,
        IOptionsSnapshot<UserSettings> userSettings,
        IServiceProvider serviceProvider,
        IUpdateChecker updateChecker,
        IReviewRequestService reviewRequestService,
        IContentDialogService contentDialogService,
        IPresentationService presentationService,
        IAutoTargetStore autoTargetStore,
        IConfiguration configuration,
        IEnumerable<ITargetSettingsValidator> validators,
        IMainWindowModule mainWindowModule,
        LearnedPopupStore learnedPopupStore,
        ILogger<AllSettingsViewModel> logger,
        string target,
        bool? applyMode)
    {
        this.pluginProvider = pluginProvider;
        this.presentationService = presentationService;
        this.configuration = configuration;
        this.mainWindowModule = mainWindowModule;
        this.learnedPopupStore = learnedPopupStore;
        this.logger = logger;
        this.validators = validators;
        // No mode on a target is the hot key on its window; no mode and no target, the environment check.
        this.applyMode = applyMode ?? (string.IsNullOrEmpty(target) ? null : true);
        Target = target ?? string.Empty;
        SelectedTabIndex = this.applyMode is null ? ModelTabIndex : 0;

        new TargetSettingsSetup(configuration).Configure(Target, settings);
        // The default is the translator the defaults select, as the app takes it (the shipped appsettings.json names LLMTranslator).
        var defaultTranslator = configuration[ConfigurationPath.Combine(nameof(TargetSettings), nameof(TargetSettings.SelectedPlugins), TranslateModuleKey)];
        Translators = [.. pluginProvider.GetTypes<ITranslateModule>()
            .OrderBy(type => type.Name, StringComparer.Ordinal)
            .Select(type => new ModuleItem(type.Name, type.GetResourceManager()?.GetString(type.Name) ?? type.Name, type.Name == defaultTranslator))];
        selectedTranslator = settings.SelectedPlugins.TryGetValue(TranslateModuleKey, out var saved)
            ? Translators.FirstOrDefault(item => item.Name == saved) ?? Translators.FirstOrDefault(item => item.IsDefault)
            : Translators.FirstOrDefault(item => item.IsDefault);

        if (TranslationLanguageSelectionPolicy.MigrateLegacyRuntimeOptions(settings))
        {
            // The legacy options never chose auto-detect; the online translator turns it on, and that is kept.
            WriteSettingsFile(root => ChildObject(TargetNode(root), nameof(TargetSettings.Language))[nameof(LanguageOptions.IsSourceAutoDetect)] = true);
        }
        ApplySelection(TranslationLanguageSelectionPolicy.Load(TranslatorName, settings.Language, DefaultSource, SupportedSources));

        modelStorageRoot = configuration[ConfigurationPath.Combine(nameof(CommonSettings), nameof(CommonSettings.ModelStorageRoot))] ?? string.Empty;
        LearnPopupClasses = configuration.GetValue<bool>(ConfigurationPath.Combine(nameof(UserSettings), nameof(UserSettings.LearnPopupClasses)));
        LearnedPopupClasses = [.. learnedPopupStore?.Classes ?? []];
        RefreshSections();
    }

    /// <summary>The target whose settings are edited; empty for the defaults.</summary>
    public string Target { get; }

    /// <summary>The dialog's title.</summary>
    public string Title => Target.Length == 0 ? "默认设置" : $"设置 - {Target}";

    /// <summary>The tab shown first: the model settings when opened from the environment check.</summary>
    [ObservableProperty]
    private int selectedTabIndex;

    /// <summary>The translators found among the plug-ins.</summary>
    public IReadOnlyList<ModuleItem> Translators { get; }

    /// <summary>The selected translator.</summary>
    [ObservableProperty]
    private ModuleItem? selectedTranslator;

    /// <summary>The source languages the selected translator offers, auto-detect first where it can.</summary>
    [ObservableProperty]
    private IReadOnlyList<LanguageItem> sourceLanguages = [];

    /// <summary>The target languages.</summary>
    public IReadOnlyList<LanguageItem> TargetLanguages => Languages;

    /// <summary>The selected source: a language name, or the auto-detect selection.</summary>
    [ObservableProperty]
    private string sourceSelection = DefaultSource;

    /// <summary>The selected target language.</summary>
    [ObservableProperty]
    private string targetLanguage = string.Empty;

    /// <summary>Whether the translation is laid over the target (true) or shown in a capture window of its own.</summary>
    public bool Overlay { get => settings.Overlay; set => settings.Overlay = value; }

    /// <summary>Whether the overlay shows only the text under the pointer (true) or hides it (false).</summary>
    public bool InvertPointerBehavior { get => settings.InvertPointerBehavior; set => settings.InvertPointerBehavior = value; }

    /// <summary>The settings objects of the app and of the selected translator's plug-in.</summary>
    [ObservableProperty]
    private IReadOnlyList<SettingsSection> sections = [];

    /// <summary>The root folder of the downloaded models; empty for the default.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelStorageRootError))]
    private string modelStorageRoot;

    /// <summary>Why <see cref="ModelStorageRoot"/> cannot be used, or empty.</summary>
    public string ModelStorageRootError =>
        string.IsNullOrWhiteSpace(ModelStorageRoot) ? string.Empty : ModelStoragePathPolicy.ValidateRoot(ModelStorageRoot).Message;

    /// <summary>Whether the overlays learn unknown dialog classes of their targets as popups (app-wide).</summary>
    public bool LearnPopupClasses { get; set; }

    /// <summary>The window classes learned as popups.</summary>
    public ObservableCollection<string> LearnedPopupClasses { get; }

    /// <summary>What the last save attempt found wrong, or empty.</summary>
    [ObservableProperty]
    private string message = string.Empty;

    /// <summary>The values of an enum type as <see cref="EnumItem{TEnum}"/>s, for the property grid.</summary>
    public Func<Type, IEnumerable> EnumItemsOf { get; } = type =>
        Enum.GetValues(type).Cast<object>()
            .Select(value => Activator.CreateInstance(typeof(EnumItem<>).MakeGenericType(type), value))
            .ToList();

    /// <summary>The text of a key (property or category name) from the resources of a settings type, for the property grid.</summary>
    public Func<Type, string, string?> Localize { get; } = (type, key) => type.GetResourceManager()?.GetString(key, CultureInfo.CurrentUICulture);

    private string TranslatorName => SelectedTranslator?.Name ?? string.Empty;

    partial void OnSelectedTranslatorChanged(ModuleItem? value)
    {
        ApplySelection(TranslationLanguageSelectionPolicy.ChangeTranslator(
            TranslatorName, SourceSelection, explicitSource, TargetLanguage, DefaultSource, SupportedSources));
        RefreshSections();
    }

    partial void OnSourceSelectionChanged(string value)
    {
        if (!isApplyingSelection && value is not null)
        {
            ApplySelection(TranslationLanguageSelectionPolicy.ChangeSource(
                TranslatorName, value, explicitSource, TargetLanguage, DefaultSource, SupportedSources));
        }
    }

    /// <summary>Shows the state the policy decided.</summary>
    private void ApplySelection(TranslationLanguageSelectionState state)
    {
        isApplyingSelection = true;
        try
        {
            explicitSource = state.ExplicitSource;
            isAutoDetect = state.IsAutoDetect;
            SourceLanguages = TranslationLanguageSelectionPolicy.SupportsAutomaticSource(TranslatorName)
                ? [new LanguageItem(TranslationLanguageSelectionPolicy.AutoDetectSelection, "自动检测"), .. Languages]
                : Languages;
            SourceSelection = state.Selection;
            TargetLanguage = state.Target;
        }
        finally
        {
            isApplyingSelection = false;
        }
    }

    /// <summary>Shows the app's settings objects and those of the selected translator's plug-in.</summary>
    private void RefreshSections()
    {
        var translatorAssembly = pluginProvider.GetTypes<ITranslateModule>().FirstOrDefault(type => type.Name == TranslatorName)?.Assembly;
        var pluginParamTypes = pluginProvider.GetTypes<IPluginParam>().Where(type => type.Assembly == translatorAssembly);
        Sections = [.. pluginParamTypes.Concat(AppParamTypes).Select(type =>
            new SettingsSection(type.GetResourceManager()?.GetString(type.Name) ?? type.Name, LoadParam(type)))];
    }

    /// <summary>The settings object of <paramref name="type"/>, bound from its section once and then kept with its edits.</summary>
    private object LoadParam(Type type)
    {
        if (!loadedParams.TryGetValue(type, out var param))
        {
            param = Activator.CreateInstance(type)!;
            configuration.GetSection(type.Name).Bind(param);
            loadedParams[type] = param;
        }
        return param;
    }

    /// <summary>Forgets a learned popup class.</summary>
    [RelayCommand]
    private void RemoveLearnedPopupClass(string className)
    {
        learnedPopupStore?.Remove(className);
        LearnedPopupClasses.Remove(className);
    }

    /// <summary>
    /// Validates the edited settings and, when every check passes, saves them and closes the
    /// dialog. Returns whether it saved.
    /// </summary>
    [RelayCommand]
    internal async Task<bool> SaveAsync()
    {
        if (ModelStorageRootError.Length > 0)
        {
            Message = ModelStorageRootError;
            SelectedTabIndex = ModelTabIndex;
            return false;
        }

        settings.SelectedPlugins[TranslateModuleKey] = TranslatorName;
        settings.Language = new LanguageOptions { Source = explicitSource, Target = TargetLanguage, IsSourceAutoDetect = isAutoDetect };
        foreach (var validator in validators.OfType<ModelStorageRootValidator>())
            validator.Root = ModelStorageRoot.Trim();
        var failures = (await presentationService.OpenValidateAsync(settings)).Where(result => !result.IsValid).ToList();
        if (failures.Count > 0)
        {
            Message = string.Join(Environment.NewLine, failures.Select(result => $"{result.Title}：{result.Message}"));
            return false;
        }

        WriteSettingsFile(root =>
        {
            var targetNode = JsonSerializer.SerializeToNode(settings, JsonOptions);
            if (Target.Length == 0)
            {
                root[nameof(TargetSettings)] = targetNode;
            }
            else
            {
                ChildObject(root, TargetSettingsSetup.TargetsSection)[Target] = targetNode;
            }
            foreach (var section in Sections)
            {
                root[section.Settings.GetType().Name] = JsonSerializer.SerializeToNode(section.Settings, section.Settings.GetType(), JsonOptions);
            }
            ChildObject(root, nameof(CommonSettings))[nameof(CommonSettings.ModelStorageRoot)] = ModelStorageRoot.Trim();
            ChildObject(root, nameof(UserSettings))[nameof(UserSettings.LearnPopupClasses)] = LearnPopupClasses;
        });
        logger.LogInformation("已保存 {Target} 的设置。", Target.Length == 0 ? "默认" : Target);
        Message = string.Empty;

        if (applyMode == true && mainWindowModule is not null)
        {
            await mainWindowModule.ApplySettingsAsync(Target);
        }
        await presentationService.CloseDialogAsync(true, this);
        return true;
    }

    /// <summary>Closes the dialog without saving.</summary>
    [RelayCommand]
    private Task CancelAsync() => presentationService.CloseDialogAsync(false, this);

    /// <summary>The section of <see cref="Target"/>'s settings, where <see cref="TargetSettingsSetup"/> reads them.</summary>
    private JsonObject TargetNode(JsonObject root) => Target.Length == 0
        ? ChildObject(root, nameof(TargetSettings))
        : ChildObject(ChildObject(root, TargetSettingsSetup.TargetsSection), Target);

    /// <summary>The object under <paramref name="key"/>, added when there is none.</summary>
    private static JsonObject ChildObject(JsonObject parent, string key)
    {
        if (parent[key] is not JsonObject child)
        {
            parent[key] = child = [];
        }
        return child;
    }

    /// <summary>Changes settings.json through <paramref name="change"/>, keeping what it does not touch, and reloads the configuration.</summary>
    private void WriteSettingsFile(Action<JsonObject> change)
    {
        var root = File.Exists(SettingsPath) ? JsonNode.Parse(File.ReadAllText(SettingsPath)) as JsonObject ?? [] : [];
        change(root);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, root.ToJsonString(JsonOptions));
        (configuration as IConfigurationRoot)?.Reload();
    }

    /// <summary>The settings file written; the tests point it elsewhere.</summary>
    internal static string SettingsPath { get; set; } = PathUtility.UserSettings;
}
