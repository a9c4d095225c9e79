/*
 * Prepares grouped sentence translation for an OCR paragraph and lays the translated text back
 * into its display rects. TryCreateTranslationPlan checks a binding, splits the source into
 * translation units that must rebuild the source exactly, and computes one cache key per unit plus
 * a shared context. CreateTranslationRequests turns chosen unit indexes into requests.
 * TryComposeDisplay joins the translated units and hands the text to TryComposeDisplayText. That
 * method either fits the whole text into one box at its starting size or spreads it over several
 * rows at one shared font size. Every failure returns false with an empty or null output instead
 * of throwing.
 */
using TransLens;

namespace TransLens.Modules.Reflow;

internal static class SentenceReflowGroupPlanner
{
    /// <summary>
    /// Subtracted from each rect's width to get the text width, so a 100-wide rect leaves 92 units
    /// for text; the final per-row width check uses the same margin.
    /// </summary>
    private const double DisplayHorizontalChrome = 8d;
    /// <summary>
    /// A multi-line single box taller than this many font-size lines is rejected, which keeps the
    /// repeated width array small.
    /// </summary>
    private const int MaxSingleBoxLineCount = 256;
    /// <summary>
    /// Limit in UTF-16 code units for the composed per-item context, separator included.
    /// </summary>
    private const int MaxTranslationContextCodeUnits = 4096;
    /// <summary>
    /// First multi-rect attempt; the relaxed options are tried only when this attempt returns
    /// FallbackWholeBox.
    /// </summary>
    private static readonly ReflowOptions StrictDisplayOptions = new(
        MinFontScale: 0.75,
        FontScaleStep: 0.05);
    /// <summary>
    /// Second multi-rect attempt, with a lower minimum scale of 0.50 and the same step.
    /// </summary>
    private static readonly ReflowOptions RelaxedDisplayOptions = new(
        MinFontScale: 0.50,
        FontScaleStep: 0.05);
    /// <summary>
    /// A single box keeps its starting font size.
    /// </summary>
    private static readonly ReflowOptions SingleBoxDisplayOptions = new(
        MinFontScale: 1.0,
        FontScaleStep: 0.05);

    /// <summary>
    /// Fails with plan null unless both languages are at least two characters, the engine name is
    /// set, the layout has at least two lines and matches the parent text, and the units
    /// concatenate back to the parent source exactly. That last check means joining the units loses
    /// or adds no text.
    /// </summary>
    public static bool TryCreateTranslationPlan(
        SentenceReflowLayoutBinding binding,
        SentenceReflowEngineDescriptor descriptor,
        string sourceLanguage,
        string targetLanguage,
        string engineName,
        out SentenceReflowTranslationPlan? plan)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(descriptor);

        plan = null;
        if (string.IsNullOrWhiteSpace(sourceLanguage) || string.IsNullOrWhiteSpace(targetLanguage)
            || sourceLanguage.Length < 2 || targetLanguage.Length < 2 || string.IsNullOrWhiteSpace(engineName)
            || binding.LayoutPlan.Lines.Count < 2 || !string.Equals(
                binding.Parent.SourceText,
                binding.LayoutPlan.SourceText, StringComparison.Ordinal)
            || !TranslationUnitBuilder.TryBuild(
                binding.Parent.SourceText,
                descriptor.Capability,
                out IReadOnlyList<string> translationUnits) || translationUnits.Count == 0
            || !string.Equals(
                string.Concat(translationUnits), binding.Parent.SourceText, StringComparison.Ordinal))
        {
            return false;
        }

        if (!TryComposeTranslationContext(
            binding, descriptor, out string translationContext))
        {
            return false;
        }

        // Keys stay index-aligned with units. When the engine takes per-item context, the context
        // goes into the key, so the same sentence from different paragraphs is cached separately.
        string[] units = translationUnits.ToArray();
        string[] cacheKeys = units
            .Select(unit => descriptor.SupportsPerItemContext
                ? SentenceCachePolicy.ComposeContextualKey(
                    SentenceCachePolicy.NormalizeUnit(unit),
                    "NormalPage", sourceLanguage,
                    targetLanguage, engineName, descriptor.Identity,
                    translationContext)
                : SentenceCachePolicy.ComposeKey(
                    SentenceCachePolicy.NormalizeUnit(unit),
                    "NormalPage", sourceLanguage,
                    targetLanguage, engineName, descriptor.Identity))
            .ToArray();
        // One blank key rejects the whole plan rather than leaving a unit that has no key.
        if (cacheKeys.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }

        plan = new SentenceReflowTranslationPlan(
            binding,
            translationContext,
            Array.AsReadOnly(units),
            Array.AsReadOnly(cacheKeys),
            LanguageUtility.IsSpaceLang(targetLanguage));
        return true;
    }

    /// <summary>
    /// Without per-item support the caller's context passes through unchanged and unchecked.
    /// Otherwise the source is used alone when the caller context is blank, or the result is
    /// caller, a blank line and source, and its total length must stay within
    /// MaxTranslationContextCodeUnits.
    /// </summary>
    private static bool TryComposeTranslationContext(
        SentenceReflowLayoutBinding binding,
        SentenceReflowEngineDescriptor descriptor,
        out string translationContext)
    {
        string caller = binding.Parent.Context;
        if (!descriptor.SupportsPerItemContext)
        {
            translationContext = caller;
            return true;
        }

        string source = binding.Parent.SourceText;
        if (string.IsNullOrWhiteSpace(caller))
        {
            translationContext = source;
            return source.Length <= MaxTranslationContextCodeUnits;
        }

        string separator = Environment.NewLine + Environment.NewLine;
        // Worked case: with a four-code-unit separator and a 1000-unit caller context, the source
        // may be at most 4096 - 4 - 1000 = 3092 units. Checking the caller first keeps that
        // remainder from going negative.
        if (caller.Length > MaxTranslationContextCodeUnits - separator.Length
            || source.Length > MaxTranslationContextCodeUnits
                - separator.Length - caller.Length)
        {
            translationContext = string.Empty;
            return false;
        }

        translationContext = caller + separator + source;
        return true;
    }

    /// <summary>
    /// Builds one request per entry in unitIndexes, in the given order, so a repeated index gives a
    /// repeated request. Every request carries the plan's shared context. The uint cast makes
    /// negative indexes fail the range check too.
    /// </summary>
    public static TextInfo[] CreateTranslationRequests(
        SentenceReflowTranslationPlan plan,
        IReadOnlyList<int> unitIndexes)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(unitIndexes);

        TextInfo[] requests = new TextInfo[unitIndexes.Count];
        for (int requestIndex = 0; requestIndex < unitIndexes.Count; requestIndex++)
        {
            int unitIndex = unitIndexes[requestIndex];
            if ((uint)unitIndex >= (uint)plan.Units.Count)
                throw new ArgumentOutOfRangeException(nameof(unitIndexes));
            requests[requestIndex] = new TextInfo(plan.Units[unitIndex], null)
            {
                Context = plan.TranslationContext
            };
        }
        return requests;
    }

    /// <summary>
    /// Requires exactly one non-blank translation per unit before joining them and laying out the
    /// result.
    /// </summary>
    public static bool TryComposeDisplay(
        SentenceReflowTranslationPlan plan,
        IReadOnlyList<string> translatedUnits,
        double userFontScale,
        IReflowTextMeasurer measurer,
        out IReadOnlyList<TextRect> displayRects)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(translatedUnits);
        ArgumentNullException.ThrowIfNull(measurer);

        displayRects = [];
        if (!double.IsFinite(userFontScale) || userFontScale <= 0
            || translatedUnits.Count != plan.Units.Count
            || translatedUnits.Count == 0
            || translatedUnits.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }

        return TryComposeDisplayText(
            plan,
            CombineTranslatedUnits(plan, translatedUnits),
            userFontScale,
            measurer,
            out displayRects);
    }

    /// <summary>
    /// Returns an empty string on a count mismatch or a null unit. TryComposeDisplayText then
    /// rejects that empty string, because it rejects blank text. Blank but non-null units pass
    /// here.
    /// </summary>
    public static string CombineTranslatedUnits(
        SentenceReflowTranslationPlan plan,
        IReadOnlyList<string> translatedUnits)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(translatedUnits);

        if (translatedUnits.Count != plan.Units.Count
            || translatedUnits.Any(unit => unit is null))
        {
            return string.Empty;
        }

        return JoinTranslations(translatedUnits, plan.TargetUsesSpaces);
    }

    public static bool TryComposeDisplayText(
        SentenceReflowTranslationPlan plan,
        string translated,
        double userFontScale,
        IReflowTextMeasurer measurer,
        out IReadOnlyList<TextRect> displayRects)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return TryComposeDisplayText(
            plan.Binding.DisplayParents, translated, userFontScale,
            measurer, out displayRects);
    }

    /// <summary>
    /// One display parent takes the single-box path. Several take the multi-row path, which needs
    /// one composed line per parent.
    /// </summary>
    internal static bool TryComposeDisplayText(
        IReadOnlyList<TextRect> displayParents,
        string translated,
        double userFontScale,
        IReflowTextMeasurer measurer,
        out IReadOnlyList<TextRect> displayRects)
    {
        ArgumentNullException.ThrowIfNull(displayParents);
        ArgumentNullException.ThrowIfNull(measurer);

        displayRects = [];
        if (string.IsNullOrWhiteSpace(translated) || !double.IsFinite(userFontScale) || userFontScale <= 0)
        {
            return false;
        }

        if (displayParents.Count == 0)
        {
            return false;
        }

        if (displayParents.Count == 1)
        {
            TextRect displayParent = displayParents[0];
            double fontSize = displayParent.FontSize * userFontScale;
            double targetWidth = displayParent.Width - DisplayHorizontalChrome;
            if (!double.IsFinite(displayParent.X) || !double.IsFinite(displayParent.Y)
                || !double.IsFinite(displayParent.Width)
                || !double.IsFinite(displayParent.Height)
                || !double.IsFinite(fontSize) || targetWidth <= 0
                || displayParent.Height <= 0 || fontSize <= 0)
            {
                return false;
            }

            // Example: a multi-line box 60 high at font 20 gives 3 lines, each Width - 8 wide. The
            // tiny epsilon keeps a quotient such as 2.9999999999 from flooring to 2.
            double rawLineCount = displayParent.MultiLine
                ? Math.Floor(displayParent.Height / fontSize + 0.000000001)
                : 1;
            if (!double.IsFinite(rawLineCount) || rawLineCount < 1)
            {
                return false;
            }
            if (rawLineCount > MaxSingleBoxLineCount)
            {
                return false;
            }

            int lineCount = (int)rawLineCount;

            double[] lineWidths = Enumerable.Repeat(targetWidth, lineCount).ToArray();
            ReflowPlan singleBoxPlan = LineReflowComposer.Compose(
                translated,
                lineWidths,
                fontSize,
                measurer,
                SingleBoxDisplayOptions);
            // The composed lines are only used as a fit check. The returned rect holds the whole
            // translation, with MaxWidth set to the full width rather than the reduced text width.
            if (singleBoxPlan.Outcome == ReflowOutcome.FallbackWholeBox)
            {
                return false;
            }

            displayRects = Array.AsReadOnly(new[]
            {
                displayParent with
                {
                    FontSize = fontSize,
                    MaxWidth = displayParent.Width,
                    TranslatedText = translated
                }
            });
            return true;
        }

        // All rows start from the smallest parent font so the group shares one size. A parent's
        // own font size is not checked here.
        double startFontSize =
            displayParents.Min(parent => parent.FontSize) * userFontScale;
        double[] widths = displayParents
            .Select(parent => parent.Width - DisplayHorizontalChrome)
            .ToArray();
        if (widths.Any(width => !double.IsFinite(width) || width <= 0))
        {
            return false;
        }

        ReflowPlan plan = LineReflowComposer.Compose(
            translated, widths, startFontSize, measurer, StrictDisplayOptions);
        // The relaxed attempt reuses the same widths and starting size; only the options change.
        if (plan.Outcome == ReflowOutcome.FallbackWholeBox)
        {
            plan = LineReflowComposer.Compose(
                translated, widths, startFontSize, measurer, RelaxedDisplayOptions);
        }
        // Composition must give exactly one line per display rect, or the rows cannot be mapped
        // back.
        if (plan.Outcome == ReflowOutcome.FallbackWholeBox
            || plan.Lines.Count != displayParents.Count)
        {
            return false;
        }

        TextRect[] rects = new TextRect[displayParents.Count];
        for (int i = 0; i < displayParents.Count; i++)
        {
            TextRect parent = displayParents[i];
            ReflowLine line = plan.Lines[i];
            double parentWidth = parent.Width;
            // Every row gets the same size. Example: smallest font 20, user scale 1.2, composed
            // FontScale 0.8 gives 20 × 1.2 × 0.8 = 19.2.
            double composedFontSize = startFontSize * plan.FontScale;
            // Each line is measured again at the final size, and any overflow rejects the whole
            // group. Mask lines count as width 0 and get empty translated text.
            double measuredWidth = line.IsMask ? 0 : measurer.MeasureWidth(line.Text, composedFontSize);
            if (!double.IsFinite(parentWidth) || parentWidth <= 0
                || !double.IsFinite(measuredWidth) || measuredWidth < 0
                || measuredWidth > parentWidth - DisplayHorizontalChrome + 0.000000001)
            {
                displayRects = [];
                return false;
            }

            // Fresh single-line rects keep the parent's geometry, colors, angle and context; only
            // the font size and the text change.
            rects[i] = new TextRect(
                parent.SourceText,
                parent.X,
                parent.Y,
                parentWidth,
                parent.Height,
                composedFontSize,
                multiLine: false,
                parent.Foreground,
                parent.Background)
            {
                Angle = parent.Angle,
                MaxWidth = parentWidth,
                Context = parent.Context,
                TranslatedText = line.IsMask ? string.Empty : line.Text
            };
        }

        displayRects = Array.AsReadOnly(rects);
        return true;
    }

    /// <summary>
    /// Example: ["Hi. ", " Bye."] becomes "Hi. Bye." for a spacing target and "Hi.Bye." otherwise,
    /// because each unit is trimmed first.
    /// </summary>
    private static string JoinTranslations(
        IReadOnlyList<string> translatedUnits,
        bool targetUsesSpaces)
    {
        string[] trimmed = translatedUnits.Select(unit => unit.Trim()).ToArray();
        if (!targetUsesSpaces)
            return string.Concat(trimmed);

        return string.Join(' ', trimmed);
    }
}
