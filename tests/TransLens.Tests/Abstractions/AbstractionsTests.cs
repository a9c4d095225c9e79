/*
 * Tests of the shared contracts and utilities in TransLens.Abstractions: OCR batches, the model
 * storage policy, frame motion and block signatures, language detection and resource lookup.
 */
using System.Drawing;
using System.Globalization;
using TransLens.Modules;

namespace TransLens.Tests.Abstractions;

public class AbstractionsTests
{
    private static TextRect Rect(string text, double y) => new(text, 10, y, 100, 20, 16, false, Color.Black, Color.White);

    [Fact]
    public void OcrBatch_AcceptsGroupsOfItsOwnRects_AndRefusesSharedOrForeignOnes()
    {
        var first = Rect("Hello", 0);
        var second = Rect("world.", 24);
        var group = new OcrRecognitionItem(Rect("Hello world.", 0), null, [first, second]);

        var batch = new OcrRecognitionBatch([group], [first, second]);
        Assert.Equal([first, second], batch.TextRects);
        Assert.Single(batch.Items);

        var other = new OcrRecognitionItem(Rect("world.", 24), null, [second]);
        Assert.Throws<ArgumentException>(() => new OcrRecognitionBatch([group, other], [first, second]));
        Assert.Throws<ArgumentException>(() => new OcrRecognitionBatch([group], [first]));
        Assert.Throws<ArgumentException>(() =>
            new OcrRecognitionItem(first, new OcrTextLayoutPlan("Other", []), [first]));
    }

    [Fact]
    public void ModelStorageRoot_AcceptsALocalFolder_AndRefusesEachBadKind()
    {
        var good = Path.Combine(Path.GetTempPath(), "TransLensModels");
        var valid = ModelStoragePathPolicy.ValidateRoot(good + Path.DirectorySeparatorChar);
        Assert.True(valid.IsValid, valid.Message);
        Assert.Equal(good, valid.NormalizedPath);

        Assert.Equal(ModelStoragePathError.Empty, ModelStoragePathPolicy.ValidateRoot(" ").Error);
        Assert.Equal(ModelStoragePathError.Invalid, ModelStoragePathPolicy.ValidateRoot("bad\0path").Error);
        Assert.Equal(ModelStoragePathError.NonAscii, ModelStoragePathPolicy.ValidateRoot(Path.Combine(good, "模型")).Error);
        Assert.Equal(ModelStoragePathError.DriveRoot, ModelStoragePathPolicy.ValidateRoot(Path.GetPathRoot(good)).Error);
        Assert.Throws<InvalidOperationException>(() => ModelStoragePathPolicy.ResolveRoot(Path.Combine(good, "模型")));
    }

    private static byte[] TexturedFrame(int width, int height, int shift)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var value = (byte)((((y + shift) * 7919) ^ (x * 104729) ^ ((y + shift) * (x + 3) * 31)) & 0xFF);
                var offset = (y * width + x) * 4;
                pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = value;
                pixels[offset + 3] = 255;
            }
        }
        return pixels;
    }

    [Fact]
    public void VerticalEstimator_FindsTheScrollBetweenFrames_AndReportsAStillFrame()
    {
        const int width = 64, height = 240;
        var before = TexturedFrame(width, height, 0);
        var scrolled = TexturedFrame(width, height, 6);

        var still = VerticalFrameDisplacementEstimator.EstimateBgra(before, before, width, height, width * 4);
        Assert.Equal(VerticalFrameDisplacementKind.RigidAlignment, still.Kind);
        Assert.Equal(0, still.VerticalDisplacement);

        var moved = VerticalFrameDisplacementEstimator.EstimateBgra(before, scrolled, width, height, width * 4);
        Assert.Equal(VerticalFrameDisplacementKind.RigidAlignment, moved.Kind);
        Assert.Equal(6, Math.Abs(moved.VerticalDisplacement));
    }

    [Fact]
    public void BlockSignature_ChangesWithTheBlockContent_Only()
    {
        const int width = 32, height = 32;
        var frame = TexturedFrame(width, height, 0);
        var signature = BlockStructureSignature.ComputeBgraGrid(frame, width, height, width * 4, 0, 0, 16, 16, 4);
        Assert.Equal(signature, BlockStructureSignature.ComputeBgraGrid(frame.ToArray(), width, height, width * 4, 0, 0, 16, 16, 4));

        var changed = frame.ToArray();
        for (var y = 0; y < 8; y++)
            Array.Fill(changed, (byte)255, y * width * 4, 16 * 4);
        Assert.NotEqual(signature, BlockStructureSignature.ComputeBgraGrid(changed, width, height, width * 4, 0, 0, 16, 16, 4));
        Assert.Equal(
            BlockStructureSignature.ComputeBgraGrid(frame, width, height, width * 4, 16, 16, 16, 16, 4),
            BlockStructureSignature.ComputeBgraGrid(changed, width, height, width * 4, 16, 16, 16, 16, 4));
    }

    [Fact]
    public void LanguageDetector_TellsEnglishFromChinese()
    {
        Assert.Equal("en", ProcessLanguageDetector.PredictLanguageCodes("The weather is very nice today.", 1, 0.1f)[0]);
        Assert.Equal("zh", ProcessLanguageDetector.PredictLanguageCodes("今天的天气非常好，我们去公园散步吧。", 1, 0.1f)[0]);
    }

    [Fact]
    public void Resources_UnderTheInvariantCulture_ComeFromTheEnglishSatellite()
    {
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal("Scale", typeof(BasicOcrParam).GetResourceManager()!.GetString("Scale"));
            Assert.Equal("The source and target languages are the same.",
                typeof(BasicOcrParam).GetResourceManager()!.GetString("SameSourceTargetLanguage"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = saved;
        }
    }
}
