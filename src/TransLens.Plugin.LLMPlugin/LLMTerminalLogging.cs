/*
 * The network terminal log: LLMNetworkLogPath names the file under the diagnostics folder,
 * SharedFileTerminalTextWriter appends lines to it (shared with other writers and processes, errors
 * only logged), and LLMTerminalLogWriter writes one time-stamped JSON line per terminal result.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TransLens.Modules;

namespace TransLens.Plugin.LLMPlugin;

internal static class LLMNetworkLogPath
{
    /// <summary>The terminal log file of the LLM network governance.</summary>
    public static string Resolve() => Path.Combine(PathUtility.DiagnosticsDir, "llm-network.log");
}

internal sealed class SharedFileTerminalTextWriter(string path, ILogger logger)
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Appends one line; a failed write is logged and otherwise ignored.</summary>
    public async ValueTask WriteLineAsync(string line)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            await using var writer = new StreamWriter(stream);
            await writer.WriteLineAsync(line).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(error, "Could not write the LLM network terminal log {Path}.", path);
        }
        finally
        {
            Gate.Release();
        }
    }
}

internal sealed class LLMTerminalLogWriter(SharedFileTerminalTextWriter writer, TimeProvider timeProvider)
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>Writes the result as "time json".</summary>
    public ValueTask WriteAsync(OnlineTranslationTerminalResult result) =>
        writer.WriteLineAsync($"{timeProvider.GetUtcNow():O} {JsonSerializer.Serialize(result, JsonOptions)}");
}
