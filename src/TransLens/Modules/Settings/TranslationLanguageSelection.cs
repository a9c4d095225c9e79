/*
 * Decides which source language, target and auto-detect flag the translation settings should hold,
 * for three events: loading saved options, switching the translator, and picking a source. Only
 * the online translator can auto-detect the source. When it does, the selection shows a sentinel
 * value, and a concrete source is still kept in ExplicitSource so that turning auto-detect off can
 * restore it. Every concrete source is resolved against the supported list in this order:
 * preferred, then default, then each supported entry. For the offline translator, a candidate
 * equal to the target is skipped, so source and target never match there.
 */
using System.Collections.Generic;
using TransLens;

namespace TransLens.Modules.Settings;

/// <summary>
/// Selection is either AutoDetectSelection or the same concrete source as ExplicitSource.
/// ExplicitSource is always an entry of the supported list. Target is passed through, with null
/// turned into an empty string.
/// </summary>
internal readonly record struct TranslationLanguageSelectionState(
    string Selection,
    string ExplicitSource,
    string Target,
    bool IsAutoDetect);

internal static class TranslationLanguageSelectionPolicy
{
    /// <summary>
    /// Sentinel selection value, and it is never accepted as a concrete language. Comparisons
    /// against it ignore case.
    /// </summary>
    public const string AutoDetectSelection = "__auto_detect__";
    public const string OnlineTranslator = "LLMTranslator";

    /// <summary>
    /// A null translator compares unequal to the constant, so a missing translator counts as one
    /// without automatic source.
    /// </summary>
    public static bool SupportsAutomaticSource(string translator)
        => string.Equals(translator, OnlineTranslator, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns auto-detect on only for the online translator when the flag was never configured.
    /// Returns true only when it changed the options, so the caller knows whether to save them.
    /// </summary>
    public static bool MigrateLegacyRuntimeOptions(string translator, LanguageOptions language)
    {
        ArgumentNullException.ThrowIfNull(language);

        if (!SupportsAutomaticSource(translator) ||
            language.IsSourceAutoDetectConfigured)
        {
            return false;
        }

        language.IsSourceAutoDetect = true;
        return true;
    }

    public static bool MigrateLegacyRuntimeOptions(TargetSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // If the key is missing, translator stays null, and the overload below then returns false
        // without touching the options.
        settings.SelectedPlugins.TryGetValue(
            "ITranslateModule",
            out var translator);
        return MigrateLegacyRuntimeOptions(translator, settings.Language);
    }

    public static bool HasSourceTargetConflict(
        string translator,
        LanguageOptions language)
    {
        ArgumentNullException.ThrowIfNull(language);

        // The online translator with auto-detect on, or still unconfigured (which defaults to
        // auto), is never in conflict. In every other case, source equal to target, ignoring case,
        // is a conflict.
        return !(SupportsAutomaticSource(translator) &&
            (language.IsSourceAutoDetect || !language.IsSourceAutoDetectConfigured)) &&
            string.Equals(
                language.Source,
                language.Target,
                StringComparison.OrdinalIgnoreCase);
    }

    public static TranslationLanguageSelectionState Load(
        string translator,
        LanguageOptions language,
        string defaultSource,
        IReadOnlyList<string> supportedSources)
    {
        ArgumentNullException.ThrowIfNull(language);

        // Maps the unconfigured state to null so the next overload can treat it as "default to
        // auto".
        bool? isAutoDetect = language.IsSourceAutoDetectConfigured
            ? language.IsSourceAutoDetect
            : null;

        return Load(
            translator,
            language.Source,
            language.Target,
            isAutoDetect,
            defaultSource,
            supportedSources);
    }

    public static TranslationLanguageSelectionState Load(
        string translator,
        string explicitSource,
        string target,
        bool? isAutoDetect,
        string defaultSource,
        IReadOnlyList<string> supportedSources)
    {
        // A null flag is treated the same as true. For example, an online translator whose options
        // were never configured loads with auto-detect on.
        if (SupportsAutomaticSource(translator) &&
            (!isAutoDetect.HasValue || isAutoDetect.Value))
        {
            var source = ResolveConcreteSource(
                explicitSource,
                defaultSource,
                supportedSources);
            return new TranslationLanguageSelectionState(
                AutoDetectSelection,
                source,
                target ?? string.Empty,
                IsAutoDetect: true);
        }

        // The online translator with auto-detect explicitly off takes no target check, so the
        // source may equal the target here; HasSourceTargetConflict reports that case. The offline
        // translator skips the target.
        var concreteSource = SupportsAutomaticSource(translator)
            ? ResolveConcreteSource(explicitSource, defaultSource, supportedSources)
            : ResolveOfflineSource(
                explicitSource,
                target,
                defaultSource,
                supportedSources);

        return new TranslationLanguageSelectionState(
            concreteSource,
            concreteSource,
            target ?? string.Empty,
            IsAutoDetect: false);
    }

    public static TranslationLanguageSelectionState ChangeTranslator(
        string translator,
        string currentSelection,
        string explicitSource,
        string target,
        string defaultSource,
        IReadOnlyList<string> supportedSources)
    {
        // When leaving auto-detect, the remembered explicit source replaces the sentinel as the
        // preferred candidate.
        var source = string.Equals(
            currentSelection,
            AutoDetectSelection,
            StringComparison.OrdinalIgnoreCase)
            ? explicitSource
            : currentSelection;

        // Switching to the online translator always turns auto-detect on, whatever the previous
        // flag was.
        if (SupportsAutomaticSource(translator))
        {
            var concreteSource = ResolveConcreteSource(
                source,
                defaultSource,
                supportedSources);
            return new TranslationLanguageSelectionState(
                AutoDetectSelection,
                concreteSource,
                target ?? string.Empty,
                IsAutoDetect: true);
        }

        var offlineSource = ResolveOfflineSource(
            source,
            target,
            defaultSource,
            supportedSources);
        return new TranslationLanguageSelectionState(
            offlineSource,
            offlineSource,
            target ?? string.Empty,
            IsAutoDetect: false);
    }

    public static TranslationLanguageSelectionState ChangeSource(
        string translator,
        string selection,
        string explicitSource,
        string target,
        string defaultSource,
        IReadOnlyList<string> supportedSources)
    {
        if (SupportsAutomaticSource(translator) &&
            string.Equals(
                selection,
                AutoDetectSelection,
                StringComparison.OrdinalIgnoreCase))
        {
            var source = ResolveConcreteSource(
                explicitSource,
                defaultSource,
                supportedSources);
            return new TranslationLanguageSelectionState(
                AutoDetectSelection,
                source,
                target ?? string.Empty,
                IsAutoDetect: true);
        }

        // Choosing the sentinel with a translator that cannot auto-detect falls back to the
        // remembered explicit source rather than failing.
        var candidate = string.Equals(
            selection,
            AutoDetectSelection,
            StringComparison.OrdinalIgnoreCase)
            ? explicitSource
            : selection;

        var concreteSource = SupportsAutomaticSource(translator)
            ? ResolveConcreteSource(candidate, defaultSource, supportedSources)
            : ResolveOfflineSource(candidate, target, defaultSource, supportedSources);

        return new TranslationLanguageSelectionState(
            concreteSource,
            concreteSource,
            target ?? string.Empty,
            IsAutoDetect: false);
    }

    /// <summary>
    /// Returns the first candidate found in the supported list, spelled as the list spells it. For
    /// example, preferred "EN" with list ["ja","en"] gives "en". It throws when the list has no
    /// usable entry, such as an empty list or one holding only blanks or the sentinel.
    /// </summary>
    private static string ResolveConcreteSource(
        string preferredSource,
        string defaultSource,
        IReadOnlyList<string> supportedSources)
    {
        ArgumentNullException.ThrowIfNull(supportedSources);

        foreach (var candidate in EnumerateCandidates(
            preferredSource,
            defaultSource,
            supportedSources))
        {
            if (TryResolveSupportedSource(candidate, supportedSources, out var resolved))
            {
                return resolved;
            }
        }

        throw new InvalidOperationException(
            "No concrete source language is available.");
    }

    /// <summary>
    /// Same as ResolveConcreteSource, but a match equal to the target is skipped. For example,
    /// preferred "ja", target "ja", default "en", list ["ja","en"] gives "en". It throws when every
    /// supported entry equals the target.
    /// </summary>
    private static string ResolveOfflineSource(
        string preferredSource,
        string target,
        string defaultSource,
        IReadOnlyList<string> supportedSources)
    {
        ArgumentNullException.ThrowIfNull(supportedSources);

        foreach (var candidate in EnumerateCandidates(
            preferredSource,
            defaultSource,
            supportedSources))
        {
            if (TryResolveSupportedSource(candidate, supportedSources, out var resolved) &&
                !string.Equals(resolved, target, StringComparison.OrdinalIgnoreCase))
            {
                return resolved;
            }
        }

        throw new InvalidOperationException(
            "No source language different from the target is available.");
    }

    /// <summary>
    /// The iterator is lazy and may yield null or blank values, which TryResolveSupportedSource
    /// rejects.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidates(
        string preferredSource,
        string defaultSource,
        IReadOnlyList<string> supportedSources)
    {
        yield return preferredSource;
        yield return defaultSource;
        foreach (var supportedSource in supportedSources)
        {
            yield return supportedSource;
        }
    }

    /// <summary>
    /// Case-insensitive linear lookup. On failure, resolved is left empty, never null.
    /// </summary>
    private static bool TryResolveSupportedSource(
        string candidate,
        IReadOnlyList<string> supportedSources,
        out string resolved)
    {
        resolved = string.Empty;
        if (string.IsNullOrWhiteSpace(candidate) ||
            string.Equals(candidate, AutoDetectSelection, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (var supported in supportedSources)
        {
            if (!string.IsNullOrWhiteSpace(supported) &&
                !string.Equals(
                    supported,
                    AutoDetectSelection,
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(supported, candidate, StringComparison.OrdinalIgnoreCase))
            {
                resolved = supported;
                return true;
            }
        }

        return false;
    }
}
