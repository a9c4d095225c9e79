/*
 * The translation windows' pipeline end to end on Linux: BGRA frames and OCR lines the test builds,
 * the app's registrations (filters, cache, colour module, settings) and the LLM plug-in they select,
 * against the chat-completions stand-in. A
 * normal page is translated through the normal-page module, an unchanged frame reuses it without
 * OCR, a page that cannot be taken over whole still shows a planned sentence as composed rows of one
 * translation, a changed block hides the stale texts until the fresh result, a video frame gives one merged
 * subtitle, a wrong API key gives the credential message, without a licence nothing is
 * translated and a blown fuse stops the work; a game in dialogue-areas mode reads and shows those areas alone; an
 * ordinary OCR line is shown translated in readable colours; a translator that retries itself gets new texts at
 * once after a failure.
 */
using TransLens.Modules;
using TransLens.Modules.Main;
using TransLens.Modules.Ocr;
using TransLens.Modules.Translate;
using TransLens.Tests.NormalPage;

namespace TransLens.Tests.Pipeline;

public class TranslationPipelineTests
{
    private static readonly TextRect[] Page =
    [
        PipelineHarness.Line("Open file", 20, 20),
        PipelineHarness.Line("Save settings", 20, 100),
    ];

    private static string[] Shown(IEnumerable<TextRect> texts) =>
        [.. texts.Select(t => t.TranslatedText!.Replace("\n", string.Empty).Replace(" ", string.Empty))];

    [Fact]
    public async Task NormalPageFrameIsTranslated_AndAnUnchangedFrameReusesItWithoutOcr()
    {
        using var harness = new PipelineHarness(TranslationScenario.NormalPage, layout: true);
        var (lines, batch) = NormalPageTestFrames.PageWithSentence("Open file and", "save settings", "Hello world");
        var frame = PipelineHarness.Frame();
        harness.Batches[frame] = batch;

        await harness.SubmitAsync(frame, lines);

        // The sentence over two lines is one request, its translation laid out over both lines.
        var shown = Shown(harness.Pipeline.DisplayTexts);
        Assert.Equal(3, shown.Length);
        Assert.Equal("打开文件and保存设置", shown[0] + shown[1]);
        Assert.Equal("你好世界", shown[2]);
        Assert.Contains(["Open file and save settings"], harness.Translator.Batches);
        Assert.Equal(1, harness.OcrCalls);

        await harness.SubmitAsync(PipelineHarness.Frame(), lines);

        Assert.Equal(1, harness.OcrCalls);
        Assert.Equal(shown, Shown(harness.Pipeline.DisplayTexts));
    }

    [Fact]
    public async Task PageThatCannotBeTakenOverWhole_ShowsAPlannedSentenceAsComposedRowsOfOneTranslation()
    {
        using var harness = new PipelineHarness(TranslationScenario.NormalPage, layout: true);
        // "(page 12)" is a shape the protected-region scan refuses: that sentence gets no plan, so the takeover is unavailable.
        var (open, openItem) = Sentence("Open file and", "save settings", 20);
        var (see, seeItem) = Sentence("See chapter 3 (page 12)", "for details.", 140);
        var frame = PipelineHarness.Frame();
        harness.Batches[frame] = new OcrRecognitionBatch([openItem, seeItem], [.. open, .. see]);

        await harness.SubmitAsync(frame, [.. open, .. see]);

        // The planned sentence is one request, its translation composed over both of its rows; the other goes line by line.
        var rows = harness.Pipeline.DisplayTexts.Where(t => open.Any(line => line.SourceText == t.SourceText)).ToArray();
        Assert.Equal(["Open file and", "save settings"], rows.Select(t => t.SourceText));
        Assert.Equal(["打开文件and", "保存设置"], Shown(rows));
        Assert.Contains(["Open file and save settings"], harness.Translator.Batches);
        Assert.Contains(["See chapter 3 (page 12)", "for details."], harness.Translator.Batches);
    }

    /// <summary>A sentence over two 200-wide lines, and the OCR item that joins them.</summary>
    private static (TextRect[] Lines, OcrRecognitionItem Item) Sentence(string first, string second, double y)
    {
        TextRect[] lines = [PipelineHarness.Line(first, 20, y), PipelineHarness.Line(second, 20, y + 40)];
        var layout = new OcrTextLayoutPlan(first + " " + second, [.. lines.Select((line, i) =>
            new OcrLayoutLine(new RectInfo(line.X, line.Y, line.Width, line.Height), 20, 0, i * (first.Length + 1), line.SourceText.Length))]);
        return (lines, new OcrRecognitionItem(PipelineHarness.Line(layout.SourceText, 20, y) with { Height = 70 }, layout, lines));
    }

    [Fact]
    public async Task ChangedBlockHidesTheStaleTextsUntilTheFreshResult()
    {
        using var harness = new PipelineHarness(TranslationScenario.NormalPage, layout: true);
        await harness.SubmitAsync(PipelineHarness.Frame(), Page);
        Assert.Equal(2, harness.Pipeline.DisplayTexts.Count);

        // Block 0 holds "Open file"; the page now reads "Close window" there.
        await harness.SubmitAsync(PipelineHarness.Frame(0), PipelineHarness.Line("Close window", 20, 20), Page[1]);

        Assert.Empty(harness.Pipeline.DisplayTexts);
        var fresh = await harness.WaitForDisplayAsync(texts => texts.Count > 0);
        Assert.Equal(["关闭窗口", "保存设置"], Shown(fresh));
        Assert.Equal(2, harness.OcrCalls);
    }

    [Fact]
    public async Task VideoFrameYieldsOneMergedSubtitleTranslation()
    {
        using var harness = new PipelineHarness(TranslationScenario.Video, layout: false);

        // Subtitle tracking reads the search band: the lines stand where the band's crop has them.
        await harness.SubmitAsync(PipelineHarness.Frame(),
            PipelineHarness.Line("Hello world", 200, 20, 180) with { Foreground = System.Drawing.Color.White, Background = System.Drawing.Color.Black },
            PipelineHarness.Line("good morning", 210, 56, 160) with { Foreground = System.Drawing.Color.White, Background = System.Drawing.Color.Black });

        var subtitle = Assert.Single(harness.Pipeline.DisplayTexts);
        Assert.Equal("Hello world good morning", subtitle.SourceText);
        Assert.Equal("你好世界好早上", Shown([subtitle])[0]);
    }

    [Fact]
    public async Task WrongApiKeyGivesTheCredentialMessage_AndShowsTheSource()
    {
        using var harness = new PipelineHarness(TranslationScenario.NormalPage, layout: false, apiKey: "sk-wrong");

        await harness.SubmitAsync(PipelineHarness.Frame(), Page);

        Assert.Equal("模型密钥无效，或当前账户无此模型权限。请检查设置后重试。", Assert.Single(harness.Alerts));
        Assert.Equal(["Openfile", "Savesettings"], Shown(harness.Pipeline.DisplayTexts));
    }

    [Fact]
    public async Task UnlicensedRunTranslatesNothing()
    {
        using var harness = new PipelineHarness(TranslationScenario.NormalPage, layout: false, license: TranslationWindowViewModel.CheckLicense);

        await harness.SubmitAsync(PipelineHarness.Frame(), Page);

        Assert.Empty(harness.Pipeline.DisplayTexts);
        Assert.Empty(harness.Translator.Batches);
    }

    [Fact]
    public async Task BlownFuseStopsTheWork()
    {
        using var harness = new PipelineHarness(TranslationScenario.NormalPage, layout: false, license: () => TranslationLicenseVerdict.Stopped);

        await harness.SubmitAsync(PipelineHarness.Frame(), Page);
        await harness.SubmitAsync(PipelineHarness.Frame(0), Page);

        Assert.Empty(harness.Pipeline.DisplayTexts);
        Assert.Equal(1, harness.OcrCalls);
    }

    [Fact]
    public async Task GameDialogueAreas_AreReadAndShownAlone_SoAChangeOutsideThemLeavesNothingStale()
    {
        using var harness = new PipelineHarness(TranslationScenario.Game, layout: false, gameScan: GameScanMode.DialogueAreas);
        // The top bar lies in block 0, above the default dialogue areas; "New game" lies in the lower one.
        TextRect[] dialogue = [PipelineHarness.Line("New game", 100, 280)];
        await harness.SubmitAsync(PipelineHarness.Frame(), [PipelineHarness.Line("Options", 20, 10, 100), .. dialogue]);
        Assert.Equal(["新游戏"], Shown(harness.Pipeline.DisplayTexts));
        var reads = harness.OcrCalls;

        await harness.SubmitAsync(PipelineHarness.Frame(0), [PipelineHarness.Line("Music", 20, 10, 100), .. dialogue]);
        Assert.Equal(reads, harness.OcrCalls);
        Assert.Equal(["新游戏"], Shown(harness.Pipeline.DisplayTexts));

        // Block 60 lies inside the areas.
        await harness.SubmitAsync(PipelineHarness.Frame(0, 60), PipelineHarness.Line("Load game", 100, 280));
        await harness.WaitForDisplayAsync(texts => Shown(texts).SequenceEqual(["载入游戏"]));
        Assert.Equal(["载入游戏"], Shown(harness.Pipeline.DisplayTexts));
    }

    [Fact]
    public async Task OcrLineOfOrdinaryHeight_IsShownTranslatedInReadableColours()
    {
        using var harness = new PipelineHarness(TranslationScenario.NormalPage, layout: true);
        // The words as the OCR reads them: a two-line paragraph and the single 20-px line "Hello world".
        var batch = new OcrTextMerger(new BasicOcrParam(), PipelineHarness.Width, PipelineHarness.Height).Merge([
            new("Open", 20, 100, 50, 20, 1), new("file", 76, 100, 40, 20, 1), new("and", 122, 100, 40, 20, 1),
            new("save", 20, 124, 50, 20, 2), new("settings", 76, 124, 90, 20, 2),
            new("Hello", 20, 200, 50, 20, 3), new("world", 76, 200, 50, 20, 3)]);
        var frame = PipelineHarness.Frame();
        harness.Batches[frame] = batch;

        await harness.SubmitAsync(frame, [.. batch.TextRects]);

        var hello = Assert.Single(harness.Pipeline.DisplayTexts, t => t.SourceText == "Hello world");
        Assert.Equal("你好世界", Shown([hello])[0]);
        // The OCR sets no colours: drawn white on a dark background; a colour set transparent stays so.
        Assert.Equal(System.Drawing.Color.White, TextDrawingColors.Drawn(hello.Foreground, background: false));
        Assert.True(TextDrawingColors.Drawn(hello.Background, background: true) is { A: > 200, R: < 64 });
        Assert.Equal(System.Drawing.Color.Transparent, TextDrawingColors.Drawn(System.Drawing.Color.Transparent, background: true));
    }

    [Fact]
    public async Task TranslatorThatRetriesItself_GetsNewTextsAtOnceAfterAFailure()
    {
        using var harness = new PipelineHarness(TranslationScenario.NormalPage, layout: false, serverDown: true);
        await harness.SubmitAsync(PipelineHarness.Frame(), Page);
        Assert.Equal(["Openfile", "Savesettings"], Shown(harness.Pipeline.DisplayTexts));

        // The plug-in retried and failed on its own: the pipeline holds no texts back for a retry of its own.
        await harness.SubmitAsync(PipelineHarness.Frame(0), PipelineHarness.Line("Close window", 20, 20), Page[1]);
        await harness.WaitForDisplayAsync(_ => harness.Translator.Batches.Any(batch => batch.Contains("Close window")));
        Assert.Contains(harness.Translator.Batches, batch => batch.Contains("Close window"));
    }
}
