/*
 * Appends one JSON line per translation to a sample log in the user directory when the
 * WT_TRANSLATION_QUALITY_DIAG environment variable is exactly 1. Each line records the source plus
 * the raw and guarded translations after normalization.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Globalization;

namespace TransLens.Modules.Translate;

internal static class TranslationQualityDiag
{
    private static readonly string LogPath = Path.Combine(PathUtility.UserDir, "translation_quality_samples.jsonl");
    // Serialize writes on a simple gate so concurrent translations never tear a JSONL line.
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private const long MaxLogBytes = 2 * 1024 * 1024;

    public static void Write(TranslationScenario scenario, string source, string raw, string guarded, bool cached, string reason)
    {
        // Unknown scenarios and blank sources are not logged, and Enabled re-reads the environment
        // variable on every call.
        if (!Enabled || scenario == TranslationScenario.Unknown || string.IsNullOrWhiteSpace(source)) return;

        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(PathUtility.UserDir);

                // Once the log exceeds 2 MiB it is deleted and restarted by this append, which
                // caps disk use without rotation.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogBytes)
                {
                    File.Delete(LogPath);
                }

                var record = new
                {
                    ts = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
                    scenario = scenario.ToString(),
                    cached,
                    reason,
                    source = TranslationTextNormalizer.NormalizeSource(source),
                    raw = TranslationTextNormalizer.NormalizeTarget(raw, true),
                    guarded = TranslationTextNormalizer.NormalizeTarget(guarded, true),
                };

                File.AppendAllText(LogPath, JsonSerializer.Serialize(record, JsonOptions) + Environment.NewLine);
            }
        }
        catch
        {
            // Diagnostics must never affect translation or capture reliability.
        }
    }

    private static bool Enabled => string.Equals(Environment.GetEnvironmentVariable("WT_TRANSLATION_QUALITY_DIAG"), "1", StringComparison.Ordinal);
}
