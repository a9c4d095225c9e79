/*
 * Pairs a paragraph's parent rect and layout plan with the rows that display it; the shorter
 * constructor uses the parent as its only row.
 */
namespace TransLens.Modules.Reflow;

internal sealed record SentenceReflowLayoutBinding(
    TextRect Parent,
    OcrTextLayoutPlan LayoutPlan,
    IReadOnlyList<TextRect> DisplayParents)
{
    public SentenceReflowLayoutBinding(TextRect parent, OcrTextLayoutPlan layoutPlan)
        : this(parent, layoutPlan, Array.AsReadOnly(new[] { parent }))
    {
    }
}
