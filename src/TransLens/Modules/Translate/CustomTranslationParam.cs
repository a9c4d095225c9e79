/*
 * Holds the scene-translation settings shown in a PropertyTools grid and turns them into the
 * screen areas to scan. Areas are stored as editable text, one line per area. GetActiveAreas
 * chooses the video or game text from SceneMode and GameScanMode and parses it with ParseAreas.
 * For video, a lone area matching LegacyBroadVideoArea is replaced with the defaults. FormatAreas
 * writes the same line format, and that is how the default texts are built.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using PropertyTools.DataAnnotations;
using TransLens.ComponentModel;

namespace TransLens.Modules.Translate;

public class CustomTranslationParam : IPluginParam
{
    /// <summary>
    /// These caps limit how many valid areas ParseAreas keeps for each mode.
    /// </summary>
    public const int MaxVideoAreas = 3;
    public const int MaxGameAreas = 5;

    private static readonly SceneTranslationArea[] DefaultVideoAreas =
    [
        new(
            Enabled: true,
            X: 0.04,
            Y: 0.52,
            Width: 0.72,
            Height: 0.20,
            Name: "默认视频字幕带"),
    ];

    private static readonly SceneTranslationArea LegacyBroadVideoArea = new(
        Enabled: true,
        X: 0.08,
        Y: 0.62,
        Width: 0.84,
        Height: 0.26,
        Name: string.Empty);

    private static readonly SceneTranslationArea[] DefaultGameAreas =
    [
        new(
            Enabled: true,
            X: 0.08,
            Y: 0.68,
            Width: 0.84,
            Height: 0.24,
            Name: "默认下方对话框"),
        new(
            Enabled: true,
            X: 0.18,
            Y: 0.45,
            Width: 0.64,
            Height: 0.22,
            Name: "默认中下方提示"),
    ];

    /// <summary>
    /// 画面翻译场景模式
    /// </summary>
    [Category("CustomTranslationParam|SceneMode")]
    [LocalizedDescription(typeof(Properties.Resources), nameof(Properties.Resources.SceneMode_Desc))]
    [Display(Order = 0)]
    public TranslationScenario SceneMode { get; set; }

    /// <summary>
    /// 游戏内部检测模式
    /// </summary>
    [Category("CustomTranslationParam|SceneMode")]
    [LocalizedDescription(typeof(Properties.Resources), nameof(Properties.Resources.GameScanMode_Desc))]
    [Display(Order = 5)]
    public GameScanMode GameScanMode { get; set; }

    /// <summary>
    /// True for Subtitle as well, yet GetActiveAreas returns no areas for Subtitle.
    /// </summary>
    public bool IsFastScene => SceneMode is TranslationScenario.Video or TranslationScenario.Subtitle;

    public bool IsSmartGame => SceneMode == TranslationScenario.Game
        && GameScanMode == GameScanMode.SmartFullFrame;

    /// <summary>
    /// 视频模式自动追踪字幕带
    /// </summary>
    [Category("CustomTranslationParam|SceneMode")]
    [LocalizedDescription(typeof(Properties.Resources), nameof(Properties.Resources.SubtitleAutoTrack_Desc))]
    [Display(Order = 5)]
    public bool SubtitleAutoTrack { get; set; } = true;

    [Category("CustomTranslationParam|VideoAreas")]
    [LocalizedDescription(typeof(Properties.Resources), nameof(Properties.Resources.VideoAreas_Desc))]
    [Height(90)]
    [DataType(DataType.MultilineText)]
    [Display(Order = 10)]
    public string VideoAreas { get; set; } = FormatAreas(DefaultVideoAreas);

    [Category("CustomTranslationParam|GameAreas")]
    [LocalizedDescription(typeof(Properties.Resources), nameof(Properties.Resources.GameAreas_Desc))]
    [Height(120)]
    [DataType(DataType.MultilineText)]
    [Display(Order = 20)]
    public string GameAreas { get; set; } = FormatAreas(DefaultGameAreas);

    /// <summary>
    /// Only Video, and Game in DialogueAreas mode, yield areas. Subtitle, SmartFullFrame and every
    /// other case get an empty array.
    /// </summary>
    public IReadOnlyList<SceneTranslationArea> GetActiveAreas()
    {
        return SceneMode switch
        {
            TranslationScenario.Video => NormalizeVideoAreas(ParseAreas(VideoAreas, DefaultVideoAreas, MaxVideoAreas)),
            TranslationScenario.Game when GameScanMode == GameScanMode.DialogueAreas => ParseAreas(GameAreas, DefaultGameAreas, MaxGameAreas),
            _ => Array.Empty<SceneTranslationArea>(),
        };
    }

    /// <summary>
    /// Null or blank text returns the defaults. Text with no valid line returns an empty list, not
    /// the defaults.
    /// </summary>
    private static IReadOnlyList<SceneTranslationArea> ParseAreas(string? text, IReadOnlyList<SceneTranslationArea> defaults, int maxCount)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return defaults;
        }

        var areas = new List<SceneTranslationArea>(maxCount);
        // Line endings are normalized first so that \r\n and \r text split the same way as \n.
        foreach (var rawLine in text.ReplaceLineEndings("\n").Split('\n'))
        {
            // This check runs before each line, so once maxCount areas are kept, the rest are
            // skipped whether valid or not.
            if (areas.Count >= maxCount)
            {
                break;
            }

            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            // A limit of 6 keeps any later commas inside the name: "1,0.1,0.2,0.3,0.4,Top, left"
            // gives the name "Top, left". A line with fewer than five fields is ignored.
            var parts = line.Split(',', 6, StringSplitOptions.TrimEntries);
            if (parts.Length < 5)
            {
                continue;
            }

            // Any flag other than the accepted words counts as disabled, so a mistyped flag still
            // keeps the line, just disabled. Numbers are parsed in invariant culture, so only '.'
            // works as a decimal point.
            var enabled = ParseEnabled(parts[0]);
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
                || !double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
            {
                continue;
            }

            var name = parts.Length >= 6 ? parts[5] : string.Empty;
            // Clamp runs before the emptiness test, and areas that come out empty are dropped.
            var area = new SceneTranslationArea(enabled, x, y, width, height, name).Clamp();
            if (!area.IsEmpty)
            {
                areas.Add(area);
            }
        }

        return areas;
    }

    private static bool ParseEnabled(string value)
    {
        return value.Equals("1", StringComparison.OrdinalIgnoreCase)
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("on", StringComparison.OrdinalIgnoreCase)
            || value.Equals("启用", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A single area within 0.005 of LegacyBroadVideoArea on each of X, Y, Width and Height is
    /// swapped for DefaultVideoAreas. For example, 0.083,0.62,0.84,0.26 matches. Enabled and Name
    /// are not compared.
    /// </summary>
    private static IReadOnlyList<SceneTranslationArea> NormalizeVideoAreas(IReadOnlyList<SceneTranslationArea> areas)
    {
        return areas.Count == 1 && SameArea(areas[0], LegacyBroadVideoArea)
            ? DefaultVideoAreas
            : areas;
    }

    private static bool SameArea(SceneTranslationArea left, SceneTranslationArea right) =>
        Math.Abs(left.X - right.X) < 0.005 &&
        Math.Abs(left.Y - right.Y) < 0.005 &&
        Math.Abs(left.Width - right.Width) < 0.005 &&
        Math.Abs(left.Height - right.Height) < 0.005;

    /// <summary>
    /// Writes Enabled as 1 or 0 and each number with two decimals in invariant culture, joined by
    /// commas with the name last. The default video text is therefore "1,0.04,0.52,0.72,0.20,"
    /// followed by the name, which ParseAreas reads back.
    /// </summary>
    private static string FormatAreas(IEnumerable<SceneTranslationArea> areas) => string.Join(
        Environment.NewLine,
        areas.Select(a => FormattableString.Invariant(
            $"{(a.Enabled ? 1 : 0)},{a.X:F2},{a.Y:F2},{a.Width:F2},{a.Height:F2},{a.Name}")));
}
