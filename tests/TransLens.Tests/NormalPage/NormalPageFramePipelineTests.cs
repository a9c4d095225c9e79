/*
 * The normal-page frame pipeline end to end: a recognised page with a two-line sentence and two
 * single lines is planned by NormalPageFrameTranslationModule, translated by
 * NormalPageFrameTranslationExecutor through InMemoryCache and a test translator, and drained to
 * the UI; also stale plans, cache reuse, the fallback on a failed translation, a page shown again
 * while its hide is still queued, and a fresh clear that a later invalidation joins in the queue.
 */
using TransLens.Modules;
using TransLens.Modules.Main;

namespace TransLens.Tests.NormalPage;

/// <summary>
/// Walks one recognised page through the session helper, planning it in the module, translating it
/// through the executor with the cache and table translator it is given, and draining the result to
/// the UI, then checks what the overlay shows and which batches the translator received. Each test
/// builds its own session. Calling Plan again makes every earlier plan and result stale, so the
/// order of Plan, ExecuteAsync and Publish calls matters. A cache passed to two sessions lets the
/// first one warm it for the second.
/// </summary>
public class NormalPageFramePipelineTests
{
    /// <summary>
    /// Together with the next line, this is one sentence over two recognised lines;
    /// PageWithSentence joins the two parts with a single space, so the table key below does too.
    /// </summary>
    private const string FirstLine = "Press the button below to";
    private const string SecondLine = "save your changes.";

    /// <summary>
    /// TableTranslator looks up each trimmed source text here, and a text missing from the table
    /// throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new()
    {
        [FirstLine + " " + SecondLine] = "按下面的按钮保存你的更改",
        ["Settings"] = "设置",
        ["Open file"] = "打开文件",
    };

    /// <summary>
    /// Display order is the sentence's two lines at indices 0 and 1, then "Settings" at 2 and "Open
    /// file" at 3.
    /// </summary>
    private static (TextRect[] Texts, OcrRecognitionBatch Batch) Page() =>
        NormalPageTestFrames.PageWithSentence(FirstLine, SecondLine, "Settings", "Open file");

    /// <summary>
    /// Layout may break a translation over lines, so the breaks are dropped before comparing; the
    /// null-forgiving operator means a row left untranslated fails with NullReferenceException.
    /// </summary>
    private static string Shown(TextRect text) => text.TranslatedText!.Replace("\n", string.Empty);

    [Fact]
    public async Task RecognizedFrameIsPublishedWithTranslations()
    {
        var translator = new TableTranslator(Table);
        var session = new NormalPageSession(translator, NormalPageTestFrames.Cache());
        var (texts, batch) = Page();

        var plan = session.Plan(texts, batch);
        Assert.Single(plan.Groups);
        Assert.Equal(2, plan.ScalarRequests.Count);
        // ExecuteAsync returns null only for a refused plan, hence the null-forgiving operator.
        var shown = session.Publish((await session.ExecuteAsync(plan))!);

        Assert.NotNull(shown);
        Assert.Equal(texts.Select(text => text.SourceText), shown.Select(text => text.SourceText));
        // The group's translation is spread over the two display rows, so joining them gives back
        // the whole table entry.
        Assert.Equal(Table[FirstLine + " " + SecondLine], Shown(shown[0]) + Shown(shown[1]));
        Assert.Equal("设置", Shown(shown[2]));
        Assert.Equal("打开文件", Shown(shown[3]));
        // The sentence goes out alone in the first batch and the two single lines share the
        // second.
        Assert.Equal([[FirstLine + " " + SecondLine], ["Settings", "Open file"]],
            translator.Requests.Select(request => request.Select(text => text.Trim()).ToArray()));
    }

    [Fact]
    public async Task StalePlanIsRefused()
    {
        var translator = new TableTranslator(Table);
        var session = new NormalPageSession(translator, NormalPageTestFrames.Cache());
        var (texts, batch) = Page();
        var first = session.Plan(texts, batch);
        // This second Plan call makes the first plan stale.
        var second = session.Plan(texts, batch);

        // A stale plan is refused before any translator call.
        Assert.Null(await session.ExecuteAsync(first));
        Assert.Empty(translator.Requests);

        var result = await session.ExecuteAsync(second);
        Assert.NotNull(result);
        // A newer plan also makes an already translated result stale, so the module will not queue
        // it.
        session.Plan(texts, batch);
        Assert.False(session.Module.TryEnqueueResult(result));
    }

    [Fact]
    public async Task CachedTranslationsAreReusedWithoutTranslator()
    {
        var cache = NormalPageTestFrames.Cache();
        var (texts, batch) = Page();
        var warm = new NormalPageSession(new TableTranslator(Table), cache);
        var warmPlan = warm.Plan(texts, batch);
        await warm.ExecuteAsync(warmPlan);

        // An empty table would throw on any lookup, and an empty request list shows that the cache
        // answered every text.
        var idle = new TableTranslator(new Dictionary<string, string>());
        var session = new NormalPageSession(idle, cache);
        var shown = session.Publish((await session.ExecuteAsync(session.Plan(texts, batch)))!);

        Assert.Empty(idle.Requests);
        Assert.Equal(["设置", "打开文件"], shown!.Skip(2).Select(Shown));
        Assert.Equal(Table[FirstLine + " " + SecondLine], Shown(shown[0]) + Shown(shown[1]));
    }

    [Fact]
    public async Task FailedTranslationFallsBackToSourceText()
    {
        // Every call records its batch and then throws, so all texts in the plan fail.
        var translator = new TableTranslator(Table) { Failure = new HttpRequestException("offline") };
        var cache = NormalPageTestFrames.Cache();
        var session = new NormalPageSession(translator, cache);
        var (texts, batch) = Page();

        var result = await session.ExecuteAsync(session.Plan(texts, batch));

        Assert.NotNull(result);
        Assert.Equal(NormalPageTranslationOutcome.OriginalFallback, Assert.Single(result.Groups).Outcome);
        Assert.All(result.ScalarResults,
            scalar => Assert.Equal(NormalPageTranslationOutcome.OriginalFallback, scalar.Outcome));
        var shown = session.Publish(result);
        Assert.Equal(texts.Select(text => text.SourceText), shown!.Select(text => Shown(text)));
        // A failed translation must leave no cache entry for "Settings" under the prefix the
        // session plans with.
        Assert.False(cache.Contains("np|en|zh|Settings", 1.0));
    }

    [Fact]
    public async Task FullTranslationReplacesAUnitFallbackDisplay()
    {
        var sentence = FirstLine + " " + SecondLine;
        // The sentence maps to itself, which the executor reports as UnitFallback for the group.
        var table = new Dictionary<string, string>(Table) { [sentence] = sentence };
        var session = new NormalPageSession(new TableTranslator(table), NormalPageTestFrames.Cache());
        var (texts, batch) = Page();
        var partial = (await session.ExecuteAsync(session.Plan(texts, batch)))!;
        Assert.Equal(NormalPageTranslationOutcome.UnitFallback, Assert.Single(partial.Groups).Outcome);
        session.Publish(partial);

        // TableTranslator holds this same dictionary, so the next execution sees the real
        // translation.
        table[sentence] = Table[sentence];
        var shown = session.Publish((await session.ExecuteAsync(session.Plan(texts, batch)))!);

        Assert.NotNull(shown);
        Assert.Equal(Table[sentence], Shown(shown[0]) + Shown(shown[1]));
    }

    [Fact]
    public async Task SamePageRecognizedWhileItsHideIsQueued_IsPublishedAgain()
    {
        var session = new NormalPageSession(new TableTranslator(Table), NormalPageTestFrames.Cache());
        var (texts, batch) = Page();
        Assert.NotNull(session.Publish((await session.ExecuteAsync(session.Plan(texts, batch)))!));

        // Queues a hide for the page on show; the same page planned and published again must still
        // come through.
        session.Module.InvalidateStaleWork(queueHide: true);
        var shown = session.Publish((await session.ExecuteAsync(session.Plan(texts, batch)))!);

        Assert.NotNull(shown);
        Assert.Equal("设置", Shown(shown[2]));
    }

    [Fact]
    public void FreshClearFollowedByAnInvalidation_IsStillClearedByTheDrain()
    {
        var session = new NormalPageSession(new TableTranslator(Table), NormalPageTestFrames.Cache());
        var (texts, batch) = Page();
        session.Plan(texts, batch);
        // The test only needs this instance's identity; the null parts are never read here.
        var freshClear = new NormalPageFreshClear(null!, 1, null!, null!);
        Assert.True(session.Module.TryEnqueueFreshClear(freshClear));
        // This invalidation comes after the clear was queued, yet the drain must still carry the
        // clear.
        session.Module.InvalidateStaleWork(queueHide: true);

        Assert.True(session.Module.TryAcquireUiDrain(out var drain));
        Assert.True(session.Module.TryDrainUi(drain!, out var commit));
        Assert.Same(freshClear, commit.FreshClear);
        var cleared = false;
        // The callback sets the flag, which proves the clear was applied and not just authorised.
        Assert.True(session.Module.TryApplyAuthorizedUiFreshClear(drain!, commit, () => cleared = true));
        Assert.True(cleared);
    }
}
