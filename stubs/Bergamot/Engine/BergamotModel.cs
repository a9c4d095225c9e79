/*
 * Stand-in for the native bergamot-translator engine that the offline worker process calls. It is
 * NOT a translator: it loads a model config.yml the way the engine is given it (the model, vocabulary
 * and shortlist files it lists must exist and not be empty) and then gives, for each input text, one
 * plain output derived from that text: the model's direction tag read from the model file, then the
 * text itself, e.g. "[en>zh] Hello world.".
 */
namespace Bergamot;

/// <summary>One loaded translation model, described by a config.yml.</summary>
public sealed class BergamotModel
{
    private readonly string tag;

    private BergamotModel(string tag) => this.tag = tag;

    /// <summary>Loads the model that <paramref name="configPath"/> describes.</summary>
    /// <exception cref="InvalidDataException">The config lists no model or a file it lists is missing or empty.</exception>
    public static BergamotModel Load(string configPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(configPath))!;
        string? section = null;
        string? modelPath = null;
        foreach (var rawLine in File.ReadLines(configPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (!line.StartsWith('-'))
            {
                section = line.EndsWith(':') ? line[..^1] : null;
                continue;
            }

            var value = line[1..].Trim();
            if (section is not ("models" or "vocabs" or "shortlist") || value == "false") continue;
            var path = Path.Combine(directory, value);
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new InvalidDataException($"Model file missing or empty: {value}");
            modelPath ??= section == "models" ? path : null;
        }

        if (modelPath is null) throw new InvalidDataException($"No model listed in {configPath}");
        return new BergamotModel(File.ReadLines(modelPath).First().Trim());
    }

    /// <summary>Gives one output per text, in order.</summary>
    /// <exception cref="ArgumentException">A text holds a NUL character, which the native engine's C strings cannot carry.</exception>
    public string[] Translate(IReadOnlyList<string> texts) =>
        texts.Select(text => text.Contains('\0')
            ? throw new ArgumentException("Text contains a NUL character.", nameof(texts))
            : $"[{tag}] {text}").ToArray();
}
