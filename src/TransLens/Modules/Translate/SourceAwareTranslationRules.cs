/*
 * Post-processes a machine translation with rules that are loaded once from a JSON file and keyed
 * on words in the source text. Apply runs the source through ApplySourceCorrections' regex
 * rewrites. It then either returns a whole-phrase replacement outright or applies substring
 * replacements to the target, and finally tidies Chinese punctuation, doubled CJK runs and extra
 * spaces. Each rule's Scope decides which TranslationScenario values it applies to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace TransLens.Modules.Translate;

internal static partial class SourceAwareTranslationRules
{
    private const string RulesFileName = "translation_quality_rules.json";

    /// <summary>
    /// Lazy defers reading the rules file until first use and then caches it for the process, so
    /// later edits to the file are not seen until restart.
    /// </summary>
    private static readonly Lazy<TranslationQualityRuleSet> RuleSet = new(LoadRules);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static string Apply(string source, string target, TranslationScenario scenario)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target)) return target;

        var rules = RuleSet.Value;
        // Keywords are matched against the corrected source, so a correction rule can create or
        // prevent a keyword match.
        var normalizedSource = ApplySourceCorrections(source).ToLowerInvariant();
        var output = target;

        // Phrase rules are tried in file order and the first whose keywords all appear wins. Its
        // Replacement is returned as is and skips the punctuation and spacing cleanup below. A
        // rule with an empty SourceContains list matches any source.
        foreach (var rule in rules.PhraseRules)
        {
            if (ScopeAppliesTo(rule.Scope, scenario) && rule.SourceContains.All(k =>
                    normalizedSource.Contains(k, StringComparison.OrdinalIgnoreCase)))
                return rule.Replacement;
        }

        // Unlike phrase rules, every matching replacement rule runs, and each one sees the output
        // of those before it. A rule needs only one of its keywords to be present.
        foreach (var rule in rules.ReplacementRules)
        {
            if (ScopeAppliesTo(rule.Scope, scenario) && rule.SourceContainsAny.Any(k =>
                    normalizedSource.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var replacement in rule.Replacements)
                {
                    // Target text is matched ordinally and case-sensitively, while source keywords
                    // ignore case.
                    if (output.Contains(replacement.From, StringComparison.Ordinal))
                        output = output.Replace(replacement.From, replacement.To, StringComparison.Ordinal);
                }
            }
        }

        output = NormalizeChinesePunctuation(output);
        // Collapses a run of 2 to 4 CJK characters that is immediately repeated, e.g. 你好你好 becomes
        // 你好.
        output = DuplicateCjkSuffixRegex().Replace(output, "$1");
        // Only runs of U+0020 are collapsed; tabs and other whitespace remain except at the ends,
        // where Trim removes them.
        output = RepeatedAsciiSpaceRegex().Replace(output, " ");
        return output.Trim();
    }

    public static string ApplySourceCorrections(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return source;

        var corrected = source;
        // Corrections apply in file order, each to the previous one's output, ignoring case.
        foreach (var rule in RuleSet.Value.SourceCorrections)
        {
            if (string.IsNullOrWhiteSpace(rule.Pattern)) continue;
            try
            {
                // A 20 ms timeout bounds each pattern. A timed-out or invalid pattern is skipped,
                // and the text from the previous rule is kept.
                corrected = Regex.Replace(corrected, rule.Pattern, rule.Replacement,
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(20));
            }
            catch (RegexMatchTimeoutException)
            {
            }
            catch (ArgumentException)
            {
            }
        }
        return corrected;
    }

    private static TranslationQualityRuleSet LoadRules()
    {
        // The first path that exists is used. If reading or parsing that file fails, an empty rule
        // set is returned without trying the next path.
        foreach (var candidate in GetRulesCandidatePaths())
        {
            try
            {
                if (!File.Exists(candidate)) continue;
                var text = File.ReadAllText(candidate);
                var loaded = System.Text.Json.JsonSerializer.Deserialize<TranslationQualityRuleSet>(text, JsonOptions);
                return loaded ?? new TranslationQualityRuleSet();
            }
            catch
            {
                return new TranslationQualityRuleSet();
            }
        }
        return new TranslationQualityRuleSet();
    }

    private static IEnumerable<string> GetRulesCandidatePaths()
    {
        yield return Path.Combine(PathUtility.InstallRootDir, "Modules", "Translate", RulesFileName);
        yield return Path.Combine(PathUtility.InstallRootDir, RulesFileName);
    }

    private static bool ScopeAppliesTo(string? scope, TranslationScenario scenario)
    {
        // A null or empty scope means Any. Scope names are compared case-sensitively, and an
        // unrecognized name never applies.
        return (scope ?? "Any") switch
        {
            "" or "Any" => true,
            "Video" => scenario == TranslationScenario.Video,
            "Game" => scenario == TranslationScenario.Game,
            "GameOrVideo" => scenario is TranslationScenario.Game or TranslationScenario.Video,
            _ => false,
        };
    }

    private static string NormalizeChinesePunctuation(string text)
    {
        // ASCII marks are converted first so that the last step also strips spaces that followed
        // the newly produced full-width comma or period.
        var output = CjkCommaRegex().Replace(text, "，");
        output = CjkPeriodRegex().Replace(output, "。");
        output = SpaceAfterChinesePunctuationRegex().Replace(output, "$1");
        return output;
    }

    [GeneratedRegex(@"([\u4e00-\u9fff]{2,4})\1")]
    private static partial Regex DuplicateCjkSuffixRegex();

    [GeneratedRegex(@" {2,}")]
    private static partial Regex RepeatedAsciiSpaceRegex();

    /// <summary>
    /// Only a comma with CJK characters on both sides is converted, so commas in Latin text or
    /// numbers are untouched.
    /// </summary>
    [GeneratedRegex(@"(?<=[\u4e00-\u9fff]),(?=[\u4e00-\u9fff])")]
    private static partial Regex CjkCommaRegex();

    [GeneratedRegex(@"(?<=[\u4e00-\u9fff])\.(?=\s|$)")]
    private static partial Regex CjkPeriodRegex();

    [GeneratedRegex(@"([，。！？；：])\s+")]
    private static partial Regex SpaceAfterChinesePunctuationRegex();

    private sealed class TranslationQualityRuleSet
    {
        public IReadOnlyList<SourceCorrectionRule> SourceCorrections { get; init; } = Array.Empty<SourceCorrectionRule>();
        public IReadOnlyList<JsonPhraseRule> PhraseRules { get; init; } = Array.Empty<JsonPhraseRule>();
        public IReadOnlyList<JsonReplacementRule> ReplacementRules { get; init; } = Array.Empty<JsonReplacementRule>();
    }

    private sealed class SourceCorrectionRule
    {
        public string Id { get; init; } = string.Empty;
        public string Pattern { get; init; } = string.Empty;
        public string Replacement { get; init; } = string.Empty;
    }

    private sealed class JsonPhraseRule
    {
        public string Id { get; init; } = string.Empty;
        public string Scope { get; init; } = "Any";
        public string[] SourceContains { get; init; } = Array.Empty<string>();
        public string Replacement { get; init; } = string.Empty;
    }

    private sealed class JsonReplacementRule
    {
        public string Id { get; init; } = string.Empty;
        public string Scope { get; init; } = "Any";
        public string[] SourceContainsAny { get; init; } = Array.Empty<string>();
        public Replacement[] Replacements { get; init; } = Array.Empty<Replacement>();
    }

    private sealed record Replacement(string From, string To);
}
