/*
 * Sets the foreground and background of every text rectangle to transparent, without reading the
 * bitmap.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Windows.Graphics.Imaging;

namespace TransLens.Modules.OverlayColor;

// 透明实现：忽略原图采样，始终返回前景/背景都为透明(Color.Transparent)的文本矩形。
public class TransparentColorModule : IColorModule
{
    public ValueTask<IEnumerable<TextRect>> ConvertColorAsync(SoftwareBitmap bitmap, IEnumerable<TextRect> texts)
    {
        // Select runs lazily, so each `with` copy is made only when the result is enumerated, and
        // every other property is kept.
        return new ValueTask<IEnumerable<TextRect>>(texts.Select(t => t with
        {
            Background = System.Drawing.Color.Transparent,
            Foreground = System.Drawing.Color.Transparent
        }));
    }
}
