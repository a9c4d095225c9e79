namespace TransLens.Modules;

public interface IOcrModule
{
    /// <summary>
    /// OCR 识别异步接口。
    /// </summary>
    ValueTask<IEnumerable<TextRect>> RecognizeAsync(Windows.Graphics.Imaging.SoftwareBitmap bitmap);

    /// <summary>
    /// 模块名称，默认为类型名。
    /// </summary>
    string Name => GetType().Name;
}
