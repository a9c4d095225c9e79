/*
 * The older OCR buffer (video scenes, SceneTemporalFilterPolicy.ShouldUseLegacyOcrBuffer): a text
 * that OCR misses for a frame is given again from the buffer, until it has been missing for
 * BufferSize frames or another text stands where it stood (IsEnableRecover). A text seen again
 * close to where it was keeps its former box, so that the overlay does not shake
 * (IsSuppressVibe). After translation the texts pass through unchanged.
 */
using Microsoft.Extensions.Options;

namespace TransLens.Modules.Ocr;

internal sealed class OcrBufferFilter(IOptionsSnapshot<BasicOcrParam> options) : IFilterModule
{
    private List<(TextRect Text, int Missed)> held = [];

    /// <inheritdoc/>
    public double Priority => FilterPriority.OcrBufferFilter;

    /// <inheritdoc/>
    public async IAsyncEnumerable<TextRect> ExecutePreTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context)
    {
        var param = options.Value;
        var current = await texts.ToArrayAsync().ConfigureAwait(false);
        var previous = held;
        var next = new List<(TextRect Text, int Missed)>();
        foreach (var text in current)
        {
            var index = previous.FindIndex(h => h.Text.SourceText == text.SourceText && Overlaps(h.Text, text));
            var output = index >= 0 && param.IsSuppressVibe
                ? text with { X = previous[index].Text.X, Y = previous[index].Text.Y, Width = previous[index].Text.Width, Height = previous[index].Text.Height }
                : text;
            if (index >= 0)
                previous.RemoveAt(index);
            next.Add((output, 0));
        }

        if (param.IsEnableRecover)
        {
            next.AddRange(previous
                .Where(h => h.Missed + 1 < param.BufferSize && !current.Any(text => Overlaps(h.Text, text)))
                .Select(h => (h.Text, h.Missed + 1)));
        }

        held = next;
        foreach (var (text, _) in next)
            yield return text;
    }

    /// <inheritdoc/>
    public IAsyncEnumerable<TextRect> ExecutePostTranslate(IAsyncEnumerable<TextRect> texts, FilterContext context) => texts;

    private static bool Overlaps(TextRect a, TextRect b) =>
        a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
}
