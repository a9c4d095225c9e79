/*
 * Shared pieces of the normal-page tests: recognised text rects, a two-line sentence group as the
 * OCR batch reports it, the vertical features of a page scrolled by some rows, a fixed-width text
 * measurer, a translator the test supplies, and a driver that walks one frame through
 * NormalPageFrameTranslationModule and its executor to the UI drain, handing each lease on in the
 * order the module requires.
 */
using System.Drawing;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TransLens.Modules;
using TransLens.Modules.Cache;
using TransLens.Modules.Main;
using TransLens.Modules.Reflow;
using TransLens.Modules.Translate;

namespace TransLens.Tests.NormalPage;

/// <summary>Builders for recognised frames.</summary>
internal static class NormalPageTestFrames
{
    /// <summary>One recognised line at the given height.</summary>
    public static TextRect Rect(string text, double y, double width = 600) =>
        new(text, 20, y, width, 40, 20, false, Color.Black, Color.White);

    /// <summary>
    /// The lines of a page: a sentence spread over two lines, plus two stand-alone lines, and the
    /// OCR batch that joins the two sentence lines into one recognition item.
    /// </summary>
    public static (TextRect[] Texts, OcrRecognitionBatch Batch) PageWithSentence(
        string firstLine, string secondLine, params string[] singles)
    {
        var first = Rect(firstLine, 100);
        var second = Rect(secondLine, 140);
        var sentence = firstLine + " " + secondLine;
        var joined = Rect(sentence, 100) with { Height = 80 };
        var layout = new OcrTextLayoutPlan(sentence,
        [
            new OcrLayoutLine(new RectInfo(first.X, first.Y, first.Width, first.Height), 20, 0, 0, firstLine.Length),
            new OcrLayoutLine(new RectInfo(second.X, second.Y, second.Width, second.Height), 20, 0,
                firstLine.Length + 1, secondLine.Length),
        ]);
        var others = singles.Select((text, index) => Rect(text, 300 + index * 60)).ToArray();
        TextRect[] texts = [first, second, .. others];
        var items = others.Select(rect => new OcrRecognitionItem(rect, null))
            .Prepend(new OcrRecognitionItem(joined, layout, [first, second]));
        return (texts, new OcrRecognitionBatch(items, texts));
    }

    /// <summary>A page of uneven horizontal bands, scrolled up by the given number of rows.</summary>
    public static VerticalFrameFeatures Page(int scrolledRows)
    {
        const int width = 64, height = 256;
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            var row = y + scrolledRows;
            var luma = (byte)((row * 7919 % 251) ^ (row / 5 * 37 % 256));
            pixels.AsSpan(y * width * 4, width * 4).Fill(luma);
        }
        return VerticalFrameDisplacementEstimator.ExtractBgraFeatures(pixels, width, height, width * 4);
    }

    /// <summary>A cache as the app registers it, with its default fuzzy threshold.</summary>
    public static InMemoryCache Cache() =>
        new(NullLogger<InMemoryCache>.Instance, new CacheOptions());

    private sealed class CacheOptions : IOptionsSnapshot<CacheParam>
    {
        public CacheParam Value { get; } = new();
        public CacheParam Get(string? name) => Value;
    }
}

/// <summary>Every character is as wide as the font is high.</summary>
internal sealed class FixedWidthMeasurer : IReflowTextMeasurer
{
    public double MeasureWidth(string text, double fontSize) => text.Length * fontSize;
}

/// <summary>Translates from a table the test gives; records every request batch.</summary>
internal sealed class TableTranslator(IReadOnlyDictionary<string, string> table) : ITranslateModule
{
    public List<string[]> Requests { get; } = [];

    /// <summary>When set, every call throws it.</summary>
    public Exception? Failure { get; set; }

    public ValueTask<string[]> TranslateAsync(TextInfo[] srcTexts)
    {
        Requests.Add(srcTexts.Select(text => text.SourceText).ToArray());
        if (Failure is not null)
            throw Failure;
        return ValueTask.FromResult(srcTexts.Select(text => table[text.SourceText.Trim()]).ToArray());
    }
}

/// <summary>Drives one normal-page session: module, executor and UI drain.</summary>
internal sealed class NormalPageSession(ITranslateModule translator, ICacheModule cache)
{
    private const string Engine = "LLMTranslator";
    private static readonly long[] Signature = new long[64];
    private long epoch;

    public NormalPageFrameTranslationModule Module { get; } =
        NormalPageFrameTranslationModule.CreateForScenario(TranslationScenario.NormalPage)!;

    public NormalPageFrameTranslationExecutor Executor { get; } =
        new(translator, cache, new FixedWidthMeasurer(), "en", "zh-Hans", 1.0, 4);

    /// <summary>
    /// Capture lease → accepted frame → recognition lease → recognised frame → observation →
    /// takeover plan, prepared and active on the UI.
    /// </summary>
    public NormalPageFrameTranslationPlan Plan(TextRect[] texts, OcrRecognitionBatch batch)
    {
        Assert.True(Module.TryBeginCapture(out var capture));
        Assert.True(Module.TryAcceptIncomingSourceFrame(capture!, Signature, 1000 + epoch, out var accepted));
        Assert.True(Module.TryBeginRecognition(accepted!, ++epoch, out var lease));
        var bindings = SentenceReflowLayoutMatcher.Match(batch, texts);
        Assert.True(NormalPageRecognizedFrame.TryCapture(texts, lease!, 1280, 720, bindings, out var frame));
        Assert.True(Module.TryObserve(lease!, frame!, new bool[Signature.Length], out var observation));
        var language = new LanguageOptions { Source = "en", Target = "zh-Hans" };
        Assert.True(SentenceReflowEngineCapabilityResolver.TryResolve(Engine, language, null, out var engine));
        var legacyPlans = bindings
            .Select(binding => SentenceReflowGroupPlanner.TryCreateTranslationPlan(
                binding, engine!, "en", "zh-Hans", Engine, out var legacy) ? legacy! : null)
            .OfType<SentenceReflowTranslationPlan>()
            .ToArray();
        Assert.Equal(NormalPageTakeoverStatus.Ready,
            Module.PrepareTranslationTakeover(observation!, bindings, legacyPlans, "np|en|zh|", out var plan));
        Assert.True(Module.TryPreparePlan(plan!));
        Assert.True(Module.TryActivateUi(plan!));
        return plan!;
    }

    /// <summary>Translates the plan while it is the prepared one.</summary>
    public Task<NormalPageFrameTranslationResult?> ExecuteAsync(NormalPageFrameTranslationPlan plan) =>
        Executor.ExecuteAsync(plan, () => Module.CanUsePreparedPlan(plan));

    /// <summary>Queues the result and drains the UI; returns what the overlay was told to show.</summary>
    public IReadOnlyList<TextRect>? Publish(NormalPageFrameTranslationResult result)
    {
        Assert.True(Module.TryEnqueueResult(result));
        Assert.True(Module.TryAcquireUiDrain(out var drain));
        Assert.True(Module.TryDrainUi(drain!, out var commit));
        IReadOnlyList<TextRect>? shown = null;
        if (commit.Kind == NormalPageUiCommitKind.Publish)
            Assert.True(Module.TryApplyAuthorizedUiPublish(drain!, commit, () =>
            {
                shown = commit.DisplayTexts;
                return true;
            }));
        Assert.True(Module.TryFinalizeUiCommit(drain!, commit, out _, out _));
        return shown;
    }
}
