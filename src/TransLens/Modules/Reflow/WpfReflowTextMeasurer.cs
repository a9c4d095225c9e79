using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TransLens.Modules.Reflow;

/// <summary>
/// 基于 WPF FormattedText 的真实文本测量器,使用栈上叠加规格钉死的字体 / 方向属性。
/// 字体族 / 粗细来自构造参数;方向按目标语言文化信息中的 RTL 判定。
/// </summary>
internal sealed class WpfReflowTextMeasurer : IReflowTextMeasurer
{
    private readonly CultureInfo culture;
    private readonly FlowDirection flowDirection;
    private readonly Typeface typeface;

    /// <summary>
    /// 创建基于 WPF FormattedText 的真实测量器,固定使用叠加规格钉死的字体 / 方向属性:
    /// 文化信息由目标语言名解析,无法识别时使用当前 UI 文化。
    /// </summary>
    /// <param name="fontFamily">FontFamily 字体族名称,空白 / <c>null</c> 抛出 <see cref="ArgumentException"/>。</param>
    /// <param name="fontWeight">FontWeight 字体粗细(常规 = 400)。</param>
    /// <param name="targetLanguage">
    /// 目标语言(如 <c>zh-Hans-CN</c> / <c>en-US</c> / <c>ar</c>);
    /// 无法识别的值使用当前 UI 文化。
    /// </param>
    public WpfReflowTextMeasurer(string fontFamily, FontWeight fontWeight, string targetLanguage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fontFamily);

        this.culture = ResolveCulture(targetLanguage);
        // Direction comes only from the resolved culture, so an unrecognised language falls back
        // to the current UI culture's direction.
        this.flowDirection = culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        this.typeface = new Typeface(
            new FontFamily(fontFamily),
            FontStyles.Normal,
            fontWeight,
            FontStretches.Normal);
    }

    /// <summary>字体属性按叠加渲染规格钉死;返回 FormattedText.WidthIncludingTrailingWhitespace;字体族 / 粗细来自构造参数;方向按目标语言文化信息中的 RTL 判定。</summary>
    /// <param name="text">要测量的文本片段。Null 或空字符串返回 0;
    /// 不对文本做 trim 或语言(word break)切分。</param>
    /// <param name="fontSize">logical 单位字号(与渲染 Window 的换算一致);须正有限值。</param>
    /// <returns>测量宽度(logical 单位)。</returns>
    public double MeasureWidth(string text, double fontSize)
    {
        // MeasureWidth does not validate fontSize, unlike MeasureHeight; a non-positive size
        // reaches the FormattedText constructor.
        if (string.IsNullOrEmpty(text))
        {
            return 0.0;
        }

        var formatted = new FormattedText(
            text,
            this.culture,
            this.flowDirection,
            this.typeface,
            fontSize,
            Brushes.Black,
            1.0);

        // Width 不含行尾空白字形;叠加字号测量须使用 IncludingTrailingWhitespace。
        return formatted.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// 测量文本在给定宽度与字号下的渲染高度(logical 单位DIP);字体属性按叠加渲染规格钉死;
    /// 返回 FormattedText.Height。
    /// </summary>
    /// <param name="text">要测量的文本;null 返回 NaN(信号「不可测」)。
    /// 不对文本做 trim 或语言(word break)切分。</param>
    /// <param name="fontSize">logical 单位字号(与渲染 Window 的换算一致);须正有限值,否则返回 NaN。</param>
    /// <param name="maxWidth">换行测量宽度(logical);须正有限值;失败返回 NaN。</param>
    /// <returns>测量高度(logical 单位);失败返 NaN(信号给上层「不可测」)。</returns>
    public double MeasureHeight(string text, double fontSize, double maxWidth)
    {
        // 失败返 NaN(信号给上层「不可测」)
        if (text == null
            || !double.IsFinite(fontSize)
            || fontSize <= 0.0
            || !double.IsFinite(maxWidth)
            || maxWidth <= 0.0)
        {
            return double.NaN;
        }

        var formatted = new FormattedText(
            text,
            this.culture,
            this.flowDirection,
            this.typeface,
            fontSize,
            System.Windows.Media.Brushes.Black,
            1.0)
        {
            // 换行模型须与叠加 TextBlock 的 TextWrapping 一致
            MaxTextWidth = maxWidth,
        };

        // Height covers every wrapped line at MaxTextWidth; an empty string still measures one
        // line.
        return formatted.Height;
    }

    /// <summary>
    /// 把目标语言名映射到 CultureInfo:能识别的交给 CultureInfo,其余退回当前 UI 文化;只影响方向与换行机会,
    /// 不改变渲染产物。
    /// </summary>
    private static CultureInfo ResolveCulture(string targetLanguage)
    {
        try
        {
            // A null name is not caught here, because CultureInfo.GetCultureInfo throws
            // ArgumentNullException rather than CultureNotFoundException.
            return CultureInfo.GetCultureInfo(targetLanguage);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.CurrentUICulture;
        }
    }
}
