/*
 * Temporary (settings branch): the start's types the settings dialog calls, with the members it
 * calls, until the start branch is merged. The lead deletes this file at the merge.
 */
using Kamishibai;

namespace TransLens
{
    /// <summary>Opens the app's windows and dialogs (the start's).</summary>
    public interface IPresentationService : IPresentationServiceBase
    {
        /// <summary>Runs the validators on <paramref name="settings"/> in the validation dialog.</summary>
        Task<IReadOnlyList<ValidateResult>> OpenValidateAsync(TargetSettings settings);
    }

}

namespace TransLens.Modules.Validate
{
    /// <summary>One check of the settings of a target (the start's).</summary>
    public interface ITargetSettingsValidator
    {
        /// <summary>The result for <paramref name="settings"/>.</summary>
        ValidateResult Validate(TargetSettings settings);
    }
}

namespace TransLens.Modules.Main
{
    /// <summary>The main window's module: keeps the open translation windows (the start's).</summary>
    public interface IMainWindowModule
    {
        /// <summary>Makes the open translation window of <paramref name="target"/> run with its saved settings.</summary>
        Task ApplySettingsAsync(string target);
    }
}
