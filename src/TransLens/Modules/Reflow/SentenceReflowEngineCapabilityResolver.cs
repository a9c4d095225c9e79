using System.Collections.Concurrent;
using System.IO;

namespace TransLens.Modules.Reflow;

/// <summary>
/// A validated translation engine plus the immutable policy row it owns. Keeping the strategy with
/// its capability prevents callers from pairing an online planner with a Bergamot unit recipe.
/// </summary>
internal sealed record SentenceReflowEngineDescriptor(
    string Identity,
    EngineUnitCapability Capability,
    bool SupportsPerItemContext = true);

/// <summary>
/// Converts a configured engine string into the commit-time unit capability. This deliberately
/// avoids network/model initialization and reads only the configured Bergamot files.
/// </summary>
internal static class SentenceReflowEngineCapabilityResolver
{
    /// <summary>
    /// Type names here are matched case-insensitively after any ":model" suffix has been stripped
    /// by GetTypeName.
    /// </summary>
    private static readonly HashSet<string> OnlineEngines = new(StringComparer.OrdinalIgnoreCase)
    {
        "DeepLTranslator",
        "GitHubCopilotTranslator",
        "GoogleAITranslator",
        "LLMTranslator",
    };

    // Keyed by the checked vocabulary identity. Unsafe/implausible configs are intentionally not
    // cached; they must be re-read if the user corrects the model folder before committing.
    private static readonly ConcurrentDictionary<string, SentencePieceTokenCounter> CounterCache =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool TryResolve(
        string engineName,
        LanguageOptions language,
        string? modelStorageRoot,
        out SentenceReflowEngineDescriptor? descriptor)
    {
        ArgumentNullException.ThrowIfNull(language);
        descriptor = null;
        if (!TryGetLanguagePair(language, out var source, out var target) ||
            string.IsNullOrWhiteSpace(engineName))
            return false;

        var typeName = GetTypeName(engineName);
        // Online engines never touch the disk. Qwen-MT gets no cap on the second limit and loses
        // per-item context, while every other online engine is capped at 2.
        if (OnlineEngines.Contains(typeName))
        {
            var qwenMt = IsQwenMtTranslator(typeName, engineName);
            descriptor = new SentenceReflowEngineDescriptor(
                Identity: $"{engineName}|{source}>{target}",
                Capability: qwenMt
                    ? EngineUnitCapability.CreateOnline(1600, int.MaxValue)
                    : EngineUnitCapability.CreateOnline(1600, 2),
                SupportsPerItemContext: !qwenMt);
            return true;
        }

        // Any engine other than Bergamot resolves to false.
        if (!typeName.Equals("BergamotTranslator", StringComparison.OrdinalIgnoreCase))
            return false; // Unknown identity: callers stay one item per request.

        try
        {
            // Runtime fallback may synthesize Bergamot through the opposite English pair, so its
            // capability must be resolved from that same configured directory rather than assuming
            // a model that exists only transiently as an application resource.
            var modelsRoot = Path.Combine(
                ModelStoragePathPolicy.ResolveRoot(modelStorageRoot), "Bergamot");
            var config = ResolveBergamotConfig(modelsRoot, source, target);
            if (config == null) return false;
            if (!TryReadSourceVocabulary(config, out var vocabularyPath)) return false;
            var vocabulary = new FileInfo(vocabularyPath);
            if (!vocabulary.Exists || vocabulary.Length <= 0) return false;

            // The key includes file length and last-write ticks. If the vocabulary file is edited
            // in place, the new key loads a fresh counter instead of reusing a stale cached one.
            var cacheKey = $"{vocabulary.FullName}|{vocabulary.Length}|{vocabulary.LastWriteTimeUtc.Ticks}";
            // GetOrAdd may run the factory more than once under contention. Only one result is
            // kept.
            var counter = CounterCache.GetOrAdd(
                cacheKey,
                _ => SentencePieceTokenCounter.Load(vocabulary.FullName));
            descriptor = new SentenceReflowEngineDescriptor(
                // The selected model pair participates in identity; an .en-intermediate fallback
                // intentionally has its own row and its own capability object.
                Identity: $"BergamotTranslator|{source}>{target}|{cacheKey}",
                Capability: EngineUnitCapability.CreateBergamot(counter),
                SupportsPerItemContext: false);
            return true;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or InvalidOperationException
            or ArgumentException
            or FormatException)
        {
            descriptor = null;
            return false;
        }
    }

    private static bool TryGetLanguagePair(LanguageOptions language, out string source, out string target)
    {
        source = string.Empty;
        target = string.Empty;
        // At least a two-letter language identifier; never invent a model from locale fragments.
        if (language.Source is not { Length: >= 2 } || language.Target is not { Length: >= 2 })
            return false;

        // Only the first two characters are used, so "en-US" becomes "en". Any non-letter in them
        // rejects the pair.
        source = language.Source[..2].ToLowerInvariant();
        target = language.Target[..2].ToLowerInvariant();
        return source.All(char.IsLetter) && target.All(char.IsLetter);
    }

    private static string GetTypeName(string engineName)
    {
        // "LLMTranslator: x/y" gives "LLMTranslator". With no colon, the whole trimmed string is
        // the type name.
        var colon = engineName.IndexOf(':');
        return (colon < 0 ? engineName : engineName[..colon]).Trim();
    }

    /// <summary>
    /// Detects an explicit Qwen-MT model selector, including vendor-prefixed model ids.
    /// Every other/generic model id stays on the conservative small-window route.
    /// </summary>
    private static bool IsQwenMtTranslator(string typeName, string engineName)
    {
        if (!typeName.Equals("LLMTranslator", StringComparison.OrdinalIgnoreCase)) return false;

        var colon = engineName.IndexOf(':');
        // For example, "LLMTranslator:vendor/qwen-mt-turbo|x" yields the id "qwen-mt-turbo". The
        // vendor prefix before the last slash and the text after the first pipe are both dropped.
        var model = (colon < 0 ? string.Empty : engineName[(colon + 1)..]).Trim();
        var pipe = model.IndexOf('|');
        if (pipe >= 0) model = model[..pipe];
        var slash = model.LastIndexOf('/');
        var canonicalId = (slash < 0 ? model : model[(slash + 1)..]).Trim();

        return canonicalId.Equals(
                "qwen-mt", StringComparison.OrdinalIgnoreCase)
            || canonicalId.StartsWith(
                "qwen-mt-", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ResolveBergamotConfig(string modelsRoot, string source, string target)
    {
        // A direct folder is named source+target, for example "de"+"fr" gives "defr". It is
        // preferred over the pivot.
        var direct = Path.Combine(modelsRoot, source + target, "config.yml");
        if (File.Exists(direct)) return direct;

        // Preserve the same English-pivot fallback used by model enumeration.
        var sourceToEnglish = Path.Combine(modelsRoot, source + "en", "config.yml");
        var englishToTarget = Path.Combine(modelsRoot, "en" + target, "config.yml");
        // The pivot counts as usable only if both halves exist. The source-to-English config is
        // returned because its vocabulary governs source-side token counting.
        return File.Exists(sourceToEnglish) && File.Exists(englishToTarget)
            ? sourceToEnglish
            : null;
    }

    /// <summary>
    /// Reads the first source vocabulary entry of a Bergamot YAML config without a YAML dependency.
    /// Only a relative path contained in the config folder is returned.
    /// </summary>
    private static bool TryReadSourceVocabulary(string configPath, out string vocabularyPath)
    {
        vocabularyPath = string.Empty;
        var inVocabularies = false;
        foreach (var rawLine in File.ReadLines(configPath))
        {
            var line = rawLine.Trim();
            if (!inVocabularies)
            {
                // Only the first list after a "vocabs:" line is read, and any keys before it are
                // skipped.
                inVocabularies = line.Equals("vocabs:", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (line.Length == 0 || line.StartsWith('#')) continue;
            // The first non-blank, non-comment line after "vocabs:" decides the result. Only that
            // first entry is ever used.
            if (!line.StartsWith('-')) return false; // Do not guess at a non-list YAML form.

            var value = RemoveYamlComment(line[1..].Trim());
            if (value.Length >= 2 &&
                ((value[0] == '"' && value[^1] == '"') ||
                 (value[0] == '\'' && value[^1] == '\'')))
            {
                value = value[1..^1];
            }

            if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value))
                return false;

            var configDirectory = Path.GetDirectoryName(Path.GetFullPath(configPath))!;
            var resolved = Path.GetFullPath(Path.Combine(configDirectory, value));
            var relative = Path.GetRelativePath(configDirectory, resolved);
            // The vocabulary path is rejected if it resolves outside the config folder. This
            // covers "..", "../x" and a result on a different root.
            if (relative.Equals("..", StringComparison.Ordinal) ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                Path.IsPathRooted(relative)) return false;

            vocabularyPath = resolved;
            return true;
        }
        return false;
    }

    private static string RemoveYamlComment(string value)
    {
        // Only " #" with a leading space is treated as a comment. A '#' inside a file name
        // therefore survives.
        var comment = value.IndexOf(" #", StringComparison.Ordinal);
        return (comment < 0 ? value : value[..comment]).Trim();
    }
}
