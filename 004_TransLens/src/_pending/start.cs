/*
 * Placeholders until the settings and translation-window branches merge (the lead deletes this
 * file then): the view models PresentationService builds, with the constructors it calls.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransLens.Modules.Capture;
using TransLens.Modules.Main;
using TransLens.Modules.Translate;
using TransLens.Modules.Validate;
using TransLens.Stores;
using Weikio.PluginFramework.AspNetCore;
using Wpf.Ui;

namespace TransLens.Modules.Settings
{
    public class AllSettingsViewModel(PluginProvider? pluginProvider, IOptionsSnapshot<UserSettings>? userSettings, IServiceProvider? serviceProvider, IUpdateChecker? updateChecker, IReviewRequestService? reviewRequestService, IContentDialogService? contentDialogService, IPresentationService? presentationService, IAutoTargetStore? autoTargetStore, IConfiguration? configuration, IEnumerable<ITargetSettingsValidator>? validators, IMainWindowModule? mainWindowModule, LearnedPopupStore? learnedPopupStore, ILogger<AllSettingsViewModel>? logger, string target, bool? applyMode);
}

namespace TransLens.Modules.Main
{
    public class CaptureMainViewModel(IPresentationService? presentationService, IOptionsSnapshot<TargetSettings>? targetSettings, IOptionsSnapshot<CommonSettings>? commonSettings, IOptionsSnapshot<CustomTranslationParam>? customTranslationParam, IProcessInfoStore? processInfoStore, ICaptureModule? captureModule, IOcrModule? ocrModule, ITranslateModule? translateModule, ICacheModule? cacheModule, IColorModule? colorModule, IEnumerable<IFilterModule>? filterModules, ILogger<CaptureMainViewModel>? logger);

    public class OverlayMainViewModel(IPresentationService? presentationService, IOptionsSnapshot<TargetSettings>? targetSettings, IOptionsSnapshot<CommonSettings>? commonSettings, IOptionsSnapshot<CustomTranslationParam>? customTranslationParam, IProcessInfoStore? processInfoStore, ICaptureModule? captureModule, IOcrModule? ocrModule, ITranslateModule? translateModule, ICacheModule? cacheModule, IColorModule? colorModule, IEnumerable<IFilterModule>? filterModules, ILogger<OverlayMainViewModel>? logger);
}
