/*
 * The OCR merge step on word boxes the tests lay out on a 1000 × 800 image with the default
 * thresholds: words into line boxes, lines into paragraph items with their layout plans, and the
 * batch that the sentence reflow binds to the live line boxes.
 */
using TransLens.Modules;
using TransLens.Modules.Ocr;
using TransLens.Modules.Reflow;

namespace TransLens.Tests.Ocr;

public sealed class OcrTextMergerTests
{
    private static readonly WordRect[] FirstLine =
    [
        new("The", 100, 100, 30, 20, 1),
        new("quick", 136, 100, 50, 20, 1),
        new("fox", 192, 100, 30, 20, 1),
        // Same OCR line, but far beyond SpacingThreshold line heights.
        new("Menu", 700, 100, 40, 20, 1),
    ];

    [Fact]
    public void ParagraphLinesBecomeOneLaidOutItemThatTheReflowBindsToTheLiveLines()
    {
        var batch = Merge(new(), [.. FirstLine, new("jumps", 100, 124, 55, 20, 2), new("over.", 161, 124, 45, 20, 2)]);

        Assert.Equal(["The quick fox", "jumps over.", "Menu"], batch.TextRects.Select(r => r.SourceText));
        var paragraph = batch.Items[0];
        Assert.Equal("The quick fox jumps over.", paragraph.TextRect.SourceText);
        Assert.Equal([(0, 13), (14, 11)], paragraph.LayoutPlan!.Lines.Select(l => (l.TextStart, l.TextLength)));
        // Each line's box is grown by the 4-unit display padding on every side.
        Assert.Equal((96, 96, 130, 52), (paragraph.TextRect.X, paragraph.TextRect.Y, paragraph.TextRect.Width, paragraph.TextRect.Height));
        var menu = batch.Items[1];
        Assert.Null(menu.LayoutPlan);
        Assert.Same(batch.TextRects[2], menu.TextRect);

        var binding = Assert.Single(SentenceReflowLayoutMatcher.Match(batch, batch.TextRects));
        Assert.Equal("The quick fox jumps over.", binding.Parent.SourceText);
        Assert.Equal([batch.TextRects[0], batch.TextRects[1]], binding.DisplayParents);
    }

    [Theory]
    [InlineData(100, 124, 20, "jumps over.", false, true)]
    [InlineData(100, 140, 20, "jumps over.", false, false)] // gap 20 > LeadingThrethold 0.8 × 20
    [InlineData(100, 124, 28, "jumps over.", false, false)] // 8 > FontSizeThrethold 0.25 × 28
    [InlineData(150, 124, 20, "jumps over.", false, false)] // neither left edges nor centres within 5
    [InlineData(108, 124, 20, "jumps over.", false, true)] // centred under the first line
    [InlineData(100, 124, 20, "1. jumps", true, false)]
    [InlineData(100, 124, 20, "1. jumps", false, true)]
    public void ASecondLineJoinsTheParagraphOnlyWithinTheThresholds(double x, double y, double height, string text, bool avoidList, bool merged)
    {
        var batch = Merge(new() { IsAvoidMergeList = avoidList }, [.. FirstLine[..3], new(text, x, y, 106, height, 2)]);

        Assert.Equal(merged ? 1 : 2, batch.Items.Count);
    }

    [Fact]
    public void WordsOfTwoOcrLinesOnOneRowJoinAndCjkJoinsWithoutSpace()
    {
        var batch = Merge(new(), [new("你好", 100, 300, 40, 20, 4), new("世界", 146, 302, 40, 20, 5), new("ok", 192, 300, 20, 20, 5)]);

        Assert.Equal("你好世界 ok", Assert.Single(batch.TextRects).SourceText);
    }

    private static OcrRecognitionBatch Merge(BasicOcrParam param, WordRect[] words) =>
        new OcrTextMerger(param, 1000, 800).Merge(words);
}
