/*
 * Pass-through color step: the text rectangles come back unchanged and the bitmap is never read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Windows.Graphics.Imaging;

namespace TransLens.Modules.OverlayColor;

// 空实现：原样返回传入的文本矩形集合，不做任何颜色处理。
public class EmptyColorModule : IColorModule
{
    public ValueTask<IEnumerable<TextRect>> ConvertColorAsync(SoftwareBitmap bitmap, IEnumerable<TextRect> texts)
    {
        // Wraps the same sequence in an already completed ValueTask, so awaiting it never
        // suspends.
        return new ValueTask<IEnumerable<TextRect>>(texts);
    }
}
