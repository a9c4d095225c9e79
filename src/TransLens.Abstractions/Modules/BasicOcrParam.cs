/*
 * Holds the user-tunable OCR settings as plain auto-properties with defaults. PropertyTools
 * attributes group them under the categories Recognize, MergeThrethold and Buffer, and those names
 * match keys in the Resources class. The attributes also set each slider's bounds and display
 * format.
 */
using System.ComponentModel;
using PropertyTools.DataAnnotations;

namespace TransLens.Modules;

public class BasicOcrParam: IPluginParam
{

    /// <summary>
    /// The first two Slidable arguments bound the slider, here from -127 to 128.
    /// </summary>
    [Category("Recognize")]
    [Slidable(-127, 128, 1, 10,smallTick:1)]
    public int Brightness { get; set; } = 0;

    [Category("Recognize")]
    [Slidable(-99, 100, 1, 10,smallTick:1)]
    public int Contrast { get; set; } = 0;

    [Category("Recognize")]
    [Slidable(0.5, 4, 0.1, 0.5,smallTick:0.1)]
    [FormatString("F2")]
    public double Scale { get; set; } = 1.0;

    [Category("MergeThrethold")]
    public bool IsAvoidMergeList { get; set; } = false;

    /// <summary>
    /// P2 shows the fraction as a percentage with two decimals, so the 0.005 default displays as
    /// 0.50%.
    /// </summary>
    [Category("MergeThrethold")]
    [FormatString("P2")]
    [Slidable(0, 0.2, 0.001, 0.01,smallTick:0.001)]
    public double XPosThrethold { get; set; } = 0.005;

    [Category("MergeThrethold")]
    [FormatString("P2")]
    [Slidable(0, 0.2, 0.001, 0.01,smallTick:0.001)]
    public double YPosThrethold { get; set; } = 0.005;
    [Category("MergeThrethold")]
    [Slidable(0,1,0.01,0.1,smallTick:0.01)]
    [FormatString("P2")]
    public double LeadingThrethold { get; set; } = 0.8;

    [Category("MergeThrethold")]
    [Slidable(0,3,0.01,0.1,smallTick:0.01)]
    [FormatString("P2")]
    public double SpacingThreshold { get; set; } = 1.1;

    [Category("MergeThrethold")]
    [Slidable(0,1,0.01,0.1,smallTick:0.01)]
    [FormatString("P2")]
    public double FontSizeThrethold { get; set; } = 0.25;

    [Category("Buffer")]
    [Spinnable]
    public int BufferSize { get; set; } = 3;

    [Category("Buffer")]
    public bool IsSuppressVibe { get; set; } = true;

    [Category("Buffer")]
    public bool IsEnableRecover { get; set; } = true;
}
