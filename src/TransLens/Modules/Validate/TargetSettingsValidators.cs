/*
 * The checks run on a target's settings before they are applied (the validation dialog shows
 * their results): source and target language must differ, and the model storage root being saved
 * (the saved one when the settings dialog gives none) must be a usable folder.
 */
using Microsoft.Extensions.Options;
using TransLens.Modules.Settings;

namespace TransLens.Modules.Validate;

/// <summary>One check of a target's settings.</summary>
public interface ITargetSettingsValidator
{
    /// <summary>The result for <paramref name="settings"/>: valid, or a title and message for the user.</summary>
    ValidateResult Validate(TargetSettings settings);
}

/// <summary>Fails when the translation would go from a language into itself.</summary>
internal sealed class LanguageConflictValidator : ITargetSettingsValidator
{
    /// <inheritdoc />
    public ValidateResult Validate(TargetSettings settings) =>
        TranslationLanguageSelectionPolicy.HasSourceTargetConflict(
            settings.SelectedPlugins.GetValueOrDefault("ITranslateModule", string.Empty), settings.Language)
            ? ValidateResult.Invalid("语言设置冲突", $"源语言与目标语言相同（{settings.Language.Target}），请选择不同的语言。")
            : ValidateResult.Valid;
}

/// <summary>Fails when the model storage root being saved cannot hold models.</summary>
internal sealed class ModelStorageRootValidator(IOptionsMonitor<CommonSettings> common) : ITargetSettingsValidator
{
    /// <summary>The root the settings dialog is saving; null for the saved one.</summary>
    public string? Root { get; set; }

    /// <inheritdoc />
    public ValidateResult Validate(TargetSettings settings)
    {
        var root = Root ?? common.CurrentValue.ModelStorageRoot;
        if (string.IsNullOrWhiteSpace(root))
            return ValidateResult.Valid;
        var validation = ModelStoragePathPolicy.ValidateRoot(root);
        return validation.IsValid ? ValidateResult.Valid : ValidateResult.Invalid("模型目录不可用", validation.Message);
    }
}
