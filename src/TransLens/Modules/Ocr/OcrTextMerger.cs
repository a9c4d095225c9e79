/*
 * Turns the word boxes of one image into its recognized text, free of any OCR engine. A word joins
 * a line box when it stands on the same OCR line, or on the same row (centres within
 * YPosThrethold of the image height), and its gap to the box is at most SpacingThreshold line
 * heights. A line joins the paragraph above it when it follows within LeadingThrethold line
 * heights, shares its left edge or centre (within XPosThrethold of the image width) and its font
 * size (within FontSizeThrethold), and, with IsAvoidMergeList, does not begin a list item. Each
 * paragraph becomes one recognition item: a single line is its own item, and several lines give a
 * parent box whose layout plan maps the joined text back onto the line boxes. A line's display box
 * is its glyph box grown by DisplayPadding on every side, the chrome the display composers take
 * off a slot, and its font size is its glyph height, so the translation fits where the line stood.
 */
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace TransLens.Modules.Ocr;

internal sealed partial class OcrTextMerger(BasicOcrParam param, double imageWidth, double imageHeight)
{
    /// <summary>Half the 8-unit display chrome that NormalPageScalarDisplayComposer and SentenceReflowGroupPlanner take off a box.</summary>
    private const double DisplayPadding = 4;

    /// <summary>Merges the words into line and paragraph boxes; the batch's display boxes are the lines.</summary>
    public OcrRecognitionBatch Merge(IEnumerable<WordRect> words)
    {
        var lines = new List<Line>();
        foreach (var word in words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Width > 0 && w.Height > 0).OrderBy(w => w.X))
        {
            var line = lines.FirstOrDefault(l => OnSameLine(l, word));
            if (line is null)
                lines.Add(new Line(word));
            else
                line.Add(word);
        }

        var paragraphs = new List<List<Line>>();
        foreach (var line in lines.OrderBy(l => l.Top).ThenBy(l => l.Left))
        {
            var paragraph = param.IsAvoidMergeList && ListMarker().IsMatch(line.Text)
                ? null
                : paragraphs.FirstOrDefault(p => Continues(p[^1], line));
            if (paragraph is null)
                paragraphs.Add([line]);
            else
                paragraph.Add(line);
        }

        var items = paragraphs.Select(ToItem).ToArray();
        return new OcrRecognitionBatch(items, items.SelectMany(item => item.DisplayTextRects));
    }

    private bool OnSameLine(Line line, WordRect word) =>
        (line.Key == word.Line || Math.Abs(line.CenterY - (word.Y + word.Height / 2)) <= param.YPosThrethold * imageHeight)
        && word.X - line.Right <= param.SpacingThreshold * Math.Max(line.Height, word.Height);

    /// <summary>Whether <paramref name="line"/> goes on the paragraph whose last line is <paramref name="last"/>.</summary>
    private bool Continues(Line last, Line line) =>
        line.CenterY - last.CenterY > param.YPosThrethold * imageHeight
        && line.Top - last.Bottom <= param.LeadingThrethold * last.Height
        && Math.Abs(line.Height - last.Height) <= param.FontSizeThrethold * Math.Max(line.Height, last.Height)
        && (Math.Abs(line.Left - last.Left) <= param.XPosThrethold * imageWidth
            || Math.Abs(line.CenterX - last.CenterX) <= param.XPosThrethold * imageWidth);

    private static OcrRecognitionItem ToItem(List<Line> paragraph)
    {
        var rects = paragraph.Select(line => line.ToTextRect()).ToArray();
        if (rects.Length == 1)
            return new OcrRecognitionItem(rects[0], null);

        var text = new StringBuilder();
        var layout = new List<OcrLayoutLine>();
        foreach (var rect in rects)
        {
            Append(text, rect.SourceText);
            layout.Add(new OcrLayoutLine(new RectInfo(rect.X, rect.Y, rect.Width, rect.Height), rect.FontSize, 0,
                text.Length - rect.SourceText.Length, rect.SourceText.Length));
        }

        var source = text.ToString();
        double left = rects.Min(r => r.X), top = rects.Min(r => r.Y);
        var parent = new TextRect(source, left, top, rects.Max(r => r.X + r.Width) - left, rects.Max(r => r.Y + r.Height) - top,
            rects.Average(r => r.FontSize), true, Color.Empty, Color.Empty);
        return new OcrRecognitionItem(parent, new OcrTextLayoutPlan(source, layout), rects);
    }

    /// <summary>Appends a word or line, with a space unless both sides of the join are CJK characters.</summary>
    private static void Append(StringBuilder text, string part)
    {
        if (text.Length > 0 && !(IsCjk(text[^1]) && IsCjk(part[0])))
            text.Append(' ');
        text.Append(part);
    }

    private static bool IsCjk(char c) => c is >= '\u2E80' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';

    /// <summary>A bullet, or a number followed by a full stop, a bracket or a comma, at the start of a line.</summary>
    [GeneratedRegex(@"^(?:[-*•·●○◆■□▪►※]\s*|\d{1,3}(?:[.)]\s|、)|[(（]\d{1,3}[)）])")]
    private static partial Regex ListMarker();

    /// <summary>A line box being built from its words, left to right.</summary>
    private sealed class Line(WordRect first)
    {
        private readonly StringBuilder text = new(first.Text.Trim());

        public int Key { get; } = first.Line;
        public double Left { get; } = first.X;
        public double Top { get; private set; } = first.Y;
        public double Right { get; private set; } = first.X + first.Width;
        public double Bottom { get; private set; } = first.Y + first.Height;
        public double Height => Bottom - Top;
        public double CenterX => (Left + Right) / 2;
        public double CenterY => (Top + Bottom) / 2;
        public string Text => text.ToString();

        public void Add(WordRect word)
        {
            Append(text, word.Text.Trim());
            Top = Math.Min(Top, word.Y);
            Right = Math.Max(Right, word.X + word.Width);
            Bottom = Math.Max(Bottom, word.Y + word.Height);
        }

        public TextRect ToTextRect() =>
            new(Text, Left - DisplayPadding, Top - DisplayPadding, Right - Left + 2 * DisplayPadding, Height + 2 * DisplayPadding, Height, false, Color.Empty, Color.Empty);
    }
}
