/*
 * Marks some source tokens as already translated by copying SourceText into TranslatedText, so
 * they keep their original wording. Rects that already carry a translation pass through untouched,
 * and post-translate returns the stream as is. ShouldKeepOriginal works on trimmed text. Text with
 * a space is kept only on an exact known-term match. A single token is kept if it looks like an
 * image reference, is a known term, or mixes letters and digits.
 */
using System.Text.RegularExpressions;
using TransLens.ComponentModel;

namespace TransLens.Modules.Translate;

/// <summary>
/// Bypasses machine translation for tokens that are clearly product or image names
/// (e.g. Docker image:tag) by setting TranslatedText to the original source token.
/// </summary>
public partial class ProperNounFilter : IFilterModule
{
    /// <summary>
    /// Case-insensitive, so "docker" and "DOCKER" both match.
    /// </summary>
    private static readonly HashSet<string> KnownTerms = new(StringComparer.OrdinalIgnoreCase)
    {
        "Docker", "Kubernetes", "Helm", "Nginx", "Apache", "Redis", "Memcached", "MongoDB",
        "mongo", "PostgreSQL", "postgres", "MySQL", "MariaDB", "SQLite", "Neo4j", "Elasticsearch",
        "Kafka", "RabbitMQ", "Prometheus", "Grafana", "InfluxDB", "Telegraf", "Traefik", "Vitess",
        "Ollama", "PyTorch", "TensorFlow", "LangChain", "Bergamot", "Gradle", "Maven",
        "Friendica", "GitHub", "GitLab", "DeepL", "Gemini", "Copilot", "Ubuntu", "Debian",
        "Alpine", "CentOS", "Fedora", "Nextcloud", "Selenium", "WordPress"
    };

    public double Priority => FilterPriority.ProperNounFilter;

    public async IAsyncEnumerable<TextRect> ExecutePreTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context)
    {
        await foreach (TextRect rect in texts.ConfigureAwait(false))
        {
            // A rect that already has TranslatedText set is never overwritten here.
            if (rect.TranslatedText == null && ShouldKeepOriginal(rect.SourceText))
            {
                // The record copy keeps every other field and only fills TranslatedText.
                yield return rect with { TranslatedText = rect.SourceText };
                continue;
            }

            yield return rect;
        }
    }

    public IAsyncEnumerable<TextRect> ExecutePostTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context) => texts;

    /// <summary>
    /// Requires a slash: "library/redis:7.2" matches, but "redis:7" does not. Its colon also fails
    /// the token pattern, so it goes on to translation.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][\w.\-]*\/[\w.\-]+(:[\w.\-]+)?$")]
    private static partial Regex ImageNamePattern();

    /// <summary>
    /// Needs a leading letter plus at least one letter and one digit: "Neo4j" and "v2.1" match,
    /// while "C#" (no digit) and "2024" (no letter) do not.
    /// </summary>
    [GeneratedRegex(@"^(?=.*[A-Za-z])(?=.*\d)[A-Za-z][\w.+#\-]*$")]
    private static partial Regex AlphaNumTokenPattern();

    private static bool ShouldKeepOriginal(string source)
    {
        string sourceText = source.Trim();
        // Empty or whitespace-only text is never kept.
        if (sourceText.Length == 0)
            return false;

        // Short chips like "Gemini 3.2 Flash" should fall through to normal translation.
        if (sourceText.Contains(' '))
            return KnownTerms.Contains(sourceText);

        return ImageNamePattern().IsMatch(sourceText)
               || KnownTerms.Contains(sourceText)
               || AlphaNumTokenPattern().IsMatch(sourceText);
    }
}
