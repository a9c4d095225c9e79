using System.Drawing;

namespace TransLens.Modules;

public interface IFilterModule
{
    /// <summary>
    /// 获取模块的优先级。优先级越高的模块越先执行。但是会让内置的模块先执行。
    /// 常用优先级：
    /// 0.0 - 主流程必须步骤，先执行
    /// 1.0 - 标准中间件
    /// 10.0 - 在末尾执行
    /// </summary>
    double Priority => 0.0;

    /// <summary>
    /// 在翻译文本之前顺序执行。
    /// </summary>
    IAsyncEnumerable<TextRect> ExecutePreTranslate(
        IAsyncEnumerable<TextRect> texts,
        FilterContext context);

    /// <summary>
    /// 在翻译文本之后顺序执行。
    /// </summary>
    IAsyncEnumerable<TextRect> ExecutePostTranslate(
        IAsyncEnumerable<TextRect> texts,
        FilterContext context);
}

public record FilterContext
{
    /// <summary>
    /// 待处理的图像。
    /// </summary>
    public required Windows.Graphics.Imaging.SoftwareBitmap SoftwareBitmap { get; init; }

    /// <summary>
    /// 图像的大小。
    /// </summary>
    public Size ImageSize { get; init; }
}
