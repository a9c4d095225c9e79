/*
 * Tests of the filter chain as the app runs it: every IFilterModule of the app, sorted by ascending
 * Priority, each pass reading the stream of the one before, first before and then after the
 * translation. The runner belongs to the main view model, which is not built yet, so the test
 * sorts and chains the filters the same way. FilterContext requires a WinRT SoftwareBitmap, which
 * cannot be created on Linux; these filters read only ImageSize, so the bitmap is null!.
 */
using System.Drawing;
using Microsoft.Extensions.DependencyInjection;
using TransLens.Modules;
using TransLens.Modules.Ocr;
using TransLens.Modules.Translate;

namespace TransLens.Tests.Translate;

public class FilterChainTests
{
    private static readonly FilterContext Frame = new() { SoftwareBitmap = null!, ImageSize = new Size(1280, 720) };

    /// <summary>The app's filters for these settings, resolved in one scope and sorted as the app runs them.</summary>
    private static IReadOnlyList<IFilterModule> Filters(
        string source, string target, string translator, TranslationScenario scene = TranslationScenario.NormalPage)
    {
        var services = new ServiceCollection();
        services.Configure<LanguageOptions>(o => (o.Source, o.Target) = (source, target));
        services.Configure<TargetSettings>(o =>
        {
            (o.Language.Source, o.Language.Target) = (source, target);
            o.SelectedPlugins["ITranslateModule"] = translator;
        });
        services.Configure<CustomTranslationParam>(o => o.SceneMode = scene);
        services.AddTransient<IFilterModule, CustomTranslationFilterModule>();
        services.AddTransient<IFilterModule, OcrCommonFilter>();
        services.AddTransient<IFilterModule, ProperNounFilter>();
        services.AddTransient<IFilterModule, SameLanguageFilter>();
        services.AddTransient<IFilterModule, FixedSourceLanguageFilter>();
        var scope = services.BuildServiceProvider().CreateScope();
        return [.. scope.ServiceProvider.GetServices<IFilterModule>().OrderBy(f => f.Priority)];
    }

    private static async Task<List<TextRect>> Run(
        IReadOnlyList<IFilterModule> filters, bool pre, params TextRect[] texts)
    {
        var stream = texts.ToAsyncEnumerable();
        foreach (var filter in filters)
        {
            stream = pre ? filter.ExecutePreTranslate(stream, Frame) : filter.ExecutePostTranslate(stream, Frame);
        }
        return await stream.ToListAsync();
    }

    private static TextRect Line(string text, double x, double y, double width, Color? foreground = null, Color? background = null) =>
        new(text, x, y, width, 40, 28, false, foreground ?? Color.Black, background ?? Color.White);

    [Fact]
    public async Task ProperNounsAreKept_AndTextAlreadyInTheTargetLanguageIsDropped()
    {
        // Japanese to English: "Docker" is Latin like the target, but the proper-noun filter (0)
        // marks it as its own translation before the same-language filter (1) looks at it.
        var result = await Run(Filters("ja", "en", "BergamotTranslator"), pre: true,
            Line("Docker", 10, 10, 120),
            Line("Hello world, how are you today?", 10, 80, 400),
            Line("こんにちは、今日はいい天気ですね。", 10, 150, 400));

        Assert.Equal(["Docker", "こんにちは、今日はいい天気ですね。"], result.Select(t => t.SourceText));
        Assert.Equal("Docker", result[0].TranslatedText);
        Assert.Null(result[1].TranslatedText);
    }

    [Fact]
    public async Task TextInAnotherLanguageThanTheFixedSourceIsDropped_UnlessTheTranslatorDetectsTheSource()
    {
        TextRect[] texts =
        [
            Line("The weather is very nice today and we are going to the park.", 10, 10, 600),
            Line("Das Wetter ist heute sehr schön und wir gehen in den Park.", 10, 80, 600),
        ];

        var fixedSource = await Run(Filters("en", "zh-Hans", "BergamotTranslator"), pre: true, texts);
        Assert.Equal([texts[0].SourceText], fixedSource.Select(t => t.SourceText));

        // The online translator with auto-detect never configured detects the source itself.
        var autoSource = await Run(Filters("en", "zh-Hans", "LLMTranslator"), pre: true, texts);
        Assert.Equal(2, autoSource.Count);
    }

    [Fact]
    public async Task VideoScene_MergesTheSubtitleLinesIntoOneBlock_AndGuardsItsTranslation()
    {
        var filters = Filters("en", "zh-Hans", "LLMTranslator", TranslationScenario.Video);
        var composed = await Run(filters, pre: true,
            Line("Settings", 20, 20, 120),
            Line("I never thought we'd make it", 400, 540, 480, Color.White, Color.Black),
            Line("this far together.", 460, 588, 360, Color.White, Color.Black));

        var block = Assert.Single(composed);
        Assert.Equal("I never thought we'd make it this far together.", block.SourceText);
        Assert.Equal((400d, 540d, 480d, 88d), (block.X, block.Y, block.Width, block.Height));
        Assert.True(block.MultiLine);
        Assert.StartsWith("VIDEO_SUBTITLE_FAST", block.Context);

        var kept = await Run(filters, pre: false, block with { TranslatedText = "我从没想过我们能一起走到这一步。" });
        Assert.Equal("我从没想过我们能一起走到这一步。", Assert.Single(kept).TranslatedText);
        var rejected = await Run(filters, pre: false, block with { TranslatedText = "Here is the translation: 我从没想过。" });
        Assert.Equal(block.SourceText, Assert.Single(rejected).TranslatedText);
    }
}
