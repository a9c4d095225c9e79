/*
 * Test support for the translation pipeline: the service provider the app builds (AppServices over
 * the shipped defaults and a settings.json the test writes), with the LLM plug-in it selects pointed
 * at the chat-completions stand-in (or at a closed port); BGRA frames the test paints; and a host whose OCR answers each
 * frame with the lines the test gives for it, and a crop of a game area with the lines inside it. The pipeline is built from the window's services as
 * the view model builds it; the licence check is its dependency, and the tests below it hand in a
 * verdict.
 */
using System.Drawing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TransLens.Modules;
using TransLens.Modules.Main;
using TransLens.Modules.Translate;
using TransLens.Tests.LLMPlugin;
using TransLens.Tests.NormalPage;

namespace TransLens.Tests.Pipeline;

/// <summary>One pipeline as a translation window runs it, over the LLM stand-in.</summary>
internal sealed class PipelineHarness : ITranslationPipelineHost, IDisposable
{
    public const int Width = 640;
    public const int Height = 360;

    private readonly LlmStandIn server = new();
    private readonly string settingsPath = Path.Combine(Path.GetTempPath(), $"translens-pipeline-{Guid.NewGuid():N}.json");
    private readonly ServiceProvider provider;
    private readonly IColorModule color;
    private readonly IReadOnlyList<SceneTranslationArea> areas;
    private PipelineFrame? last;
    private Exception? error;

    public PipelineHarness(TranslationScenario scene, bool layout, string apiKey = LlmStandIn.ApiKey,
        Func<TranslationLicenseVerdict>? license = null, GameScanMode gameScan = GameScanMode.SmartFullFrame, bool serverDown = false)
    {
        HasLayoutProvider = layout;
        File.WriteAllText(settingsPath, $$"""
            {
              "CustomTranslationParam": { "SceneMode": "{{scene}}", "GameScanMode": "{{gameScan}}" },
              "LLMOptions": {
                "Provider": "ThirdParty",
                "Profiles": { "ThirdParty": { "Model": "{{LlmStandIn.Model}}", "ApiKey": "{{apiKey}}", "Endpoint": "http://127.0.0.1:{{(serverDown ? FreePort.Next() : server.Port)}}/v1" } }
              }
            }
            """);
        var configuration = new ConfigurationBuilder().AddTransLensSettings(settingsPath).Build();
        provider = new ServiceCollection().AddTransLens(configuration).BuildServiceProvider();
        var window = provider.CreateScope().ServiceProvider;
        color = window.GetRequiredService<IColorModule>();
        Translator = new RecordingTranslator(window.GetRequiredService<ITranslateModule>());
        var sceneParam = window.GetRequiredService<IOptionsSnapshot<CustomTranslationParam>>().Value;
        areas = SceneHashRegionPolicy.SelectGameRegions(scene, gameScan, sceneParam.GetActiveAreas());
        Pipeline = new TranslationPipeline(
            window.GetRequiredService<IOptionsSnapshot<TargetSettings>>().Value,
            sceneParam,
            window.GetRequiredService<IOptionsSnapshot<CommonSettings>>().Value.ModelStorageRoot,
            Translator, window.GetRequiredService<ICacheModule>(), window.GetServices<IFilterModule>(),
            () => new FixedWidthMeasurer(), this, license ?? (() => TranslationLicenseVerdict.Allowed),
            NullLogger.Instance, "test");
        Pipeline.Start();
    }

    public TranslationPipeline Pipeline { get; }

    public RecordingTranslator Translator { get; }

    /// <summary>The lines the OCR reads, per frame (by reference); a crop reads the lines of the frame it was cut from.</summary>
    public Dictionary<PipelineFrame, TextRect[]> Lines { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>The batch the OCR gives for a frame, where the test lays out sentences.</summary>
    public Dictionary<PipelineFrame, OcrRecognitionBatch> Batches { get; } = new(ReferenceEqualityComparer.Instance);

    public int OcrCalls { get; private set; }

    public List<string> Alerts { get; } = [];

    public string OcrName => "TestOcr";

    public bool HasLayoutProvider { get; }

    /// <summary>Submits a frame and waits for its analysis; an error the pipeline reported fails the test.</summary>
    public async Task SubmitAsync(PipelineFrame frame, params TextRect[] lines)
    {
        Lines[frame] = lines;
        last = frame;
        await Pipeline.SubmitAsync(frame);
        Assert.Null(error);
    }

    /// <summary>Waits until the display satisfies the condition (the fallback timer analyses again).</summary>
    public async Task<IReadOnlyList<TextRect>> WaitForDisplayAsync(Func<IReadOnlyList<TextRect>, bool> condition)
    {
        for (var i = 0; i < 100 && !condition(Pipeline.DisplayTexts); i++)
            await Task.Delay(50);
        return Pipeline.DisplayTexts;
    }

    public ValueTask<OcrRecognitionBatch> RecognizeAsync(PipelineFrame frame)
    {
        OcrCalls++;
        if (Batches.TryGetValue(frame, out var batch))
            return ValueTask.FromResult(batch);
        var lines = Lines.TryGetValue(frame, out var own) ? own : CropLines(frame);
        return ValueTask.FromResult(new OcrRecognitionBatch(lines.Select(t => new OcrRecognitionItem(t, null)), lines));
    }

    /// <summary>A crop of a game area reads the last frame's lines inside it, in crop pixels; any other crop all of them, as given.</summary>
    private TextRect[] CropLines(PipelineFrame crop)
    {
        foreach (var area in areas)
        {
            var (x, y) = ((int)(area.X * Width), (int)(area.Y * Height));
            if ((int)(area.Width * Width) == crop.Width && (int)(area.Height * Height) == crop.Height)
                return [.. Lines[last!].Where(t => t.X >= x && t.Y >= y && t.X + t.Width <= x + crop.Width && t.Y + t.Height <= y + crop.Height)
                    .Select(t => t with { X = t.X - x, Y = t.Y - y })];
        }
        return [.. Lines[last!].Select(t => t with { })];
    }

    public FilterContext CreateFilterContext(PipelineFrame frame) =>
        new() { SoftwareBitmap = null!, ImageSize = new Size(frame.Width, frame.Height) };

    public ValueTask<IEnumerable<TextRect>> ConvertColorAsync(PipelineFrame frame, IEnumerable<TextRect> texts) =>
        color.ConvertColorAsync(null!, texts);

    public Task<PipelineAlertChoice> ShowAlertAsync(string title, string message, string? primary, string? secondary, string? close)
    {
        lock (Alerts)
            Alerts.Add(message);
        return Task.FromResult(PipelineAlertChoice.None);
    }

    public Task OpenSettingsAsync() => Task.CompletedTask;

    public Task ReportErrorAsync(Exception error)
    {
        this.error = error;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        Pipeline.Dispose();
        provider.Dispose();
        server.Dispose();
        File.Delete(settingsPath);
    }

    /// <summary>A textured page; the blocks listed are painted inverted, so their content and structure change.</summary>
    public static PipelineFrame Frame(params int[] changedBlocks)
    {
        var pixels = new byte[Width * Height * 4];
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                var block = y * 8 / Height * 8 + x * 8 / Width;
                var luma = (byte)((x * 7 + y * 13) % 256);
                if (changedBlocks.Contains(block))
                    luma = (byte)(255 - luma);
                pixels.AsSpan((y * Width + x) * 4, 4).Fill(luma);
            }
        }
        return new PipelineFrame(pixels, Width, Height, Width * 4);
    }

    /// <summary>One recognised line.</summary>
    public static TextRect Line(string text, double x, double y, double width = 200) =>
        new(text, x, y, width, 30, 20, false, Color.Black, Color.White);
}

/// <summary>The registered translator, recording the source texts of each batch it is asked for.</summary>
internal sealed class RecordingTranslator(ITranslateModule inner) : ITranslateModule, IOnlineTranslationOutcomeSource, IOnlineTranslationGovernanceSource
{
    public List<string[]> Batches { get; } = [];

    public bool IsNetworkGovernanceEnabled => inner is IOnlineTranslationGovernanceSource { IsNetworkGovernanceEnabled: true };

    public string Name => inner.Name;

    public ValueTask<string[]> TranslateAsync(TextInfo[] srcTexts)
    {
        Record(srcTexts);
        return inner.TranslateAsync(srcTexts);
    }

    public ValueTask<OnlineTranslationBatchOutcome> TranslateWithOutcomeAsync(TextInfo[] srcTexts)
    {
        Record(srcTexts);
        return ((IOnlineTranslationOutcomeSource)inner).TranslateWithOutcomeAsync(srcTexts);
    }

    private void Record(TextInfo[] texts)
    {
        lock (Batches)
            Batches.Add([.. texts.Select(t => t.SourceText.Trim())]);
    }
}
