/*
 * The app's OCR engine: Tesseract, through the Tesseract package, with the language data in
 * PathUtility.TessdataDir for the source language. The captured bitmap is turned to grey with
 * BasicOcrParam's brightness and contrast, scaled by its Scale and recognized; the word boxes,
 * brought back to the bitmap's own size, go to OcrTextMerger. Only this file touches the Windows
 * bitmap and the native engine, which is kept per language and used by one recognition at a time.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Options;
using Tesseract;
using Windows.Graphics.Imaging;

namespace TransLens.Modules.Ocr;

internal sealed class TesseractOcrModule(
    IOptionsSnapshot<BasicOcrParam> ocrOptions,
    IOptionsSnapshot<LanguageOptions> languageOptions) : IOcrModule, IOcrLayoutProvider, IDisposable
{
    private readonly object sync = new();
    private TesseractEngine? engine;
    private string? engineKey;

    /// <inheritdoc/>
    public async ValueTask<IEnumerable<TextRect>> RecognizeAsync(SoftwareBitmap bitmap) =>
        (await RecognizeBatchAsync(bitmap).ConfigureAwait(false)).Items.Select(item => item.TextRect).ToArray();

    /// <inheritdoc/>
    public ValueTask<OcrRecognitionBatch> RecognizeBatchAsync(SoftwareBitmap bitmap)
    {
        var param = ocrOptions.Value;
        var language = ToTesseractLanguage(languageOptions.Value.Source);
        using var bgra = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8);
        var (width, height) = (bgra.PixelWidth, bgra.PixelHeight);
        var pixels = new byte[width * height * 4];
        bgra.CopyToBuffer(pixels.AsBuffer());
        return new ValueTask<OcrRecognitionBatch>(Task.Run(() => Recognize(pixels, width, height, param, language)));
    }

    /// <summary>The Tesseract data name of a culture name: "zh-Hans" gives chi_sim, "ja" gives jpn.</summary>
    internal static string ToTesseractLanguage(string culture) =>
        culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? culture is "zh-Hant" or "zh-TW" or "zh-HK" ? "chi_tra" : "chi_sim"
            : CultureInfo.GetCultureInfo(culture).ThreeLetterISOLanguageName;

    private OcrRecognitionBatch Recognize(byte[] pixels, int width, int height, BasicOcrParam param, string language)
    {
        var words = new List<WordRect>();
        using var gray = ToGrayPix(pixels, width, height, param);
        using var scaled = param.Scale == 1 ? null : gray.Scale((float)param.Scale, (float)param.Scale);
        lock (sync)
        {
            using var page = Engine(language).Process(scaled ?? gray);
            using var iterator = page.GetIterator();
            iterator.Begin();
            var line = 0;
            do
            {
                if (iterator.IsAtBeginningOf(PageIteratorLevel.TextLine))
                    line++;
                if (iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var box) && iterator.GetText(PageIteratorLevel.Word) is { } text)
                    words.Add(new WordRect(text, box.X1 / param.Scale, box.Y1 / param.Scale, box.Width / param.Scale, box.Height / param.Scale, line));
            }
            while (iterator.Next(PageIteratorLevel.Word));
        }
        return new OcrTextMerger(param, width, height).Merge(words);
    }

    private TesseractEngine Engine(string language)
    {
        var dir = PathUtility.TessdataDir;
        if (engine is null || engineKey != dir + language)
        {
            engine?.Dispose();
            engine = new TesseractEngine(dir, language, EngineMode.Default);
            engineKey = dir + language;
        }
        return engine;
    }

    /// <summary>An 8-bit grey image: (grey - 128) × (100 + Contrast) / 100 + 128 + Brightness.</summary>
    private static Pix ToGrayPix(byte[] bgra, int width, int height, BasicOcrParam param)
    {
        var pix = Pix.Create(width, height, 8);
        var data = pix.GetData();
        var row = new byte[data.WordsPerLine * 4];
        var contrast = (100 + param.Contrast) / 100.0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                var grey = 0.114 * bgra[i] + 0.587 * bgra[i + 1] + 0.299 * bgra[i + 2];
                // Leptonica keeps the bytes of each 32-bit word in big-endian order.
                row[x ^ 3] = (byte)Math.Clamp((grey - 128) * contrast + 128 + param.Brightness, 0, 255);
            }
            Marshal.Copy(row, 0, data.Data + y * row.Length, row.Length);
        }
        return pix;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        lock (sync)
            engine?.Dispose();
    }
}
