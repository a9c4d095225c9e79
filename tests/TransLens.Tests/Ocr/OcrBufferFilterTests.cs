/*
 * The OCR buffer filter as the registrations give it, with BasicOcrParam's buffer settings: a text
 * held through missed frames and dropped after the buffer, one replaced by the text now in its
 * place, and a reappearing text that keeps its former box.
 */
using System.Drawing;
using Microsoft.Extensions.DependencyInjection;
using TransLens.Modules;
using TransLens.Modules.Ocr;

namespace TransLens.Tests.Ocr;

/// <summary>
/// Each test builds the buffer filter from the registrations with its own settings and passes it
/// one frame of texts per call. One test checks that a text the OCR misses is held for a set number
/// of frames. Another checks that a new text in the same place replaces the held one, and that with
/// recover off nothing is held. The last checks that a text which moves slightly keeps its old box
/// only while vibration suppression is on.
/// </summary>
public sealed class OcrBufferFilterTests
{
    /// <summary>
    /// Every frame that contains Hello places it at x = 100.
    /// </summary>
    private static readonly TextRect Hello = Text("Hello", 100);

    [Fact]
    public async Task AMissedTextIsHeldUntilItWasMissingForBufferSizeFrames()
    {
        // With BufferSize 3 the text survives two missed frames in a row and is dropped on the
        // third; seeing it again resets the count.
        var filter = Filter(p => p.BufferSize = 3);

        Assert.Equal(["Hello"], await Frame(filter, Hello));
        Assert.Equal(["Hello"], await Frame(filter));
        Assert.Equal(["Hello"], await Frame(filter, Hello));
        Assert.Equal(["Hello"], await Frame(filter));
        Assert.Equal(["Hello"], await Frame(filter));
        Assert.Empty(await Frame(filter));
    }

    [Fact]
    public async Task AHeldTextGivesWayToTheTextNowInItsPlaceAndIsNotHeldWithoutRecover()
    {
        var filter = Filter(_ => { });
        await Frame(filter, Hello);
        // World at x = 104 sits where Hello was, so it replaces Hello and only World is returned.
        Assert.Equal(["World"], await Frame(filter, Text("World", 104)));

        var noRecover = Filter(p => p.IsEnableRecover = false);
        await Frame(noRecover, Hello);
        // With recover off, a missed text is dropped in the very next frame.
        Assert.Empty(await Frame(noRecover));
    }

    [Fact]
    public async Task AShakingTextKeepsItsFormerBoxOnlyWithSuppressVibe()
    {
        var suppress = Filter(_ => { });
        await Frame(suppress, Hello);
        // A shift of 3 units keeps the former x of 100 under the default settings.
        Assert.Equal(100, Assert.Single(await Rects(suppress, Text("Hello", 103))).X);

        var shaking = Filter(p => p.IsSuppressVibe = false);
        await Frame(shaking, Hello);
        Assert.Equal(103, Assert.Single(await Rects(shaking, Text("Hello", 103))).X);
    }

    /// <summary>
    /// Every call builds a new provider, so filters never share state; Single throws unless exactly
    /// one filter has the buffer priority.
    /// </summary>
    private static IFilterModule Filter(Action<BasicOcrParam> configure) =>
        new ServiceCollection().AddOptions().Configure(configure).AddOcrAndCapture().BuildServiceProvider()
            .GetServices<IFilterModule>().Single(f => f.Priority == FilterPriority.OcrBufferFilter);

    private static async Task<string[]> Frame(IFilterModule filter, params TextRect[] texts) =>
        (await Rects(filter, texts)).Select(t => t.SourceText).ToArray();

    private static async Task<TextRect[]> Rects(IFilterModule filter, params TextRect[] texts) =>
        await filter.ExecutePreTranslate(texts.ToAsyncEnumerable(), new FilterContext { SoftwareBitmap = null! }).ToArrayAsync();

    /// <summary>
    /// Only the x changes between calls; y = 500, the 80 × 20 size and the 20 font size stay fixed.
    /// </summary>
    private static TextRect Text(string text, double x) => new(text, x, 500, 80, 20, 20, false, Color.Empty, Color.Empty);
}
