/*
 * Validates and freezes the output of one OCR pass. Each OcrRecognitionItem pairs a source-text
 * rect and optional layout plan with the display rects that its single translation fills, and
 * OcrRecognitionBatch gathers the items plus the batch's full display-rect list. The batch
 * constructor copies both inputs to arrays and then checks three rules: the display rects are
 * distinct, each item's display rects are distinct and belong to no other item, and each one
 * appears in the batch list. All identity checks are by reference, so two equal-valued rects still
 * count as separate members.
 */
using System.Collections;

namespace TransLens.Modules;

/// <summary>
/// 识别产生的一个稳定翻译组：原文只请求一次，可对应一个或多个显示框。
/// </summary>
public sealed record OcrRecognitionItem
{
    /// <summary>
    /// The item's own rect becomes its only display rect.
    /// </summary>
    public OcrRecognitionItem(TextRect textRect, OcrTextLayoutPlan? layoutPlan)
        : this(textRect, layoutPlan, [textRect])
    {
    }

    public OcrRecognitionItem(
        TextRect textRect,
        OcrTextLayoutPlan? layoutPlan,
        IEnumerable<TextRect> displayTextRects)
    {
        ArgumentNullException.ThrowIfNull(textRect);
        ArgumentNullException.ThrowIfNull(displayTextRects);
        // A plan is accepted only when its SourceText matches the rect's text ordinally, so any
        // case or culture difference is rejected.
        if (layoutPlan != null
            && !string.Equals(textRect.SourceText, layoutPlan.SourceText, StringComparison.Ordinal))
        {
            throw new ArgumentException("布局计划必须与识别框的原文完全一致。", nameof(layoutPlan));
        }

        // Copying once means the enumerable is read a single time and later changes by the caller
        // cannot reach DisplayTextRects.
        var displayRects = displayTextRects.ToArray();
        if (displayRects.Length == 0 || displayRects.Any(rect => rect == null))
        {
            throw new ArgumentException("整句翻译组必须至少对应一个有效显示框。", nameof(displayTextRects));
        }

        TextRect = textRect;
        LayoutPlan = layoutPlan;
        DisplayTextRects = Array.AsReadOnly(displayRects);
    }

    public TextRect TextRect { get; }
    public OcrTextLayoutPlan? LayoutPlan { get; }
    public IReadOnlyList<TextRect> DisplayTextRects { get; }
}

/// <summary>
/// 一个 OCR 批次的识别原文与可展示框。只含不可变引用，可安全跨线程读取。
/// </summary>
public sealed class OcrRecognitionBatch
{
    public OcrRecognitionBatch(IEnumerable<OcrRecognitionItem> items)
        : this(items, null)
    {
    }

    public OcrRecognitionBatch(
        IEnumerable<OcrRecognitionItem> items,
        IEnumerable<TextRect>? displayTextRects)
    {
        ArgumentNullException.ThrowIfNull(items);
        var batchItems = items.ToArray();
        if (batchItems.Any(item => item == null))
        {
            throw new ArgumentException("识别批次不得包含空成员。", nameof(items));
        }

        // 兼容只构造翻译组的调用者；占位和显示模式需显式传入完整显示集合。
        var displayRects = (displayTextRects?.ToArray()
                            ?? batchItems.Select(item => item.TextRect).ToArray());
        // When displayTextRects is null, two items built by the one-argument constructor on rects
        // A and B give TextRects [A, B], and each item's single display rect then passes the
        // membership check below.
        if (displayRects.Any(display => display == null))
        {
            throw new ArgumentException("识别批次不得包含空成员。", nameof(items));
        }

        var displaySet = new HashSet<TextRect>(displayRects, ReferenceEqualityComparer.Instance);
        if (displaySet.Count != displayRects.Length)
        {
            throw new ArgumentException("当前批次的显示框不得重复。", nameof(displayTextRects));
        }

        // This set is shared across items, so a rect already claimed by an earlier item is caught
        // on any later one.
        var usedDisplays = new HashSet<TextRect>(ReferenceEqualityComparer.Instance);
        foreach (var item in batchItems)
        {
            var itemDisplays = new HashSet<TextRect>(ReferenceEqualityComparer.Instance);
            foreach (var member in item.DisplayTextRects)
            {
                if (!itemDisplays.Add(member))
                {
                    throw new ArgumentException(
                        "同一翻译组不得重复引用显示框。",
                        nameof(items));
                }

                // 一个显示框只能属于一个翻译组：否则一次译文会同时和两个翻译组冲突。
                if (!usedDisplays.Add(member))
                {
                    throw new ArgumentException(
                        "同一显示框不得被多个翻译组占用。",
                        nameof(items));
                }

                // This is a linear search by reference; only the item's display rects must be in
                // the list, not necessarily its own TextRect.
                if (!displayRects.Any(display => ReferenceEquals(display, member)))
                {
                    throw new ArgumentException(
                        "翻译组的显示框必须来自当前批次。",
                        nameof(items));
                }
            }
        }

        Items = Array.AsReadOnly(batchItems);
        TextRects = Array.AsReadOnly(displayRects);
    }

    /// <summary>OCR 原始文字框；翻译请求与句子缓存必须以此为准。</summary>
    public IReadOnlyList<TextRect> TextRects { get; }

    /// <summary>整句翻译语义组。</summary>
    public IReadOnlyList<OcrRecognitionItem> Items { get; }
}
