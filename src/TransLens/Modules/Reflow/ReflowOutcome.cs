/*
 * The verdict of LineReflowComposer: whether the text fitted the line slots, at which size, or
 * whether the caller has to fall back to the whole box.
 */
namespace TransLens.Modules.Reflow;

/// <summary>How a <see cref="ReflowPlan"/> fitted the translated text into the line slots.</summary>
public enum ReflowOutcome
{
    /// <summary>No fit: the caller shows the text in the whole box instead.</summary>
    FallbackWholeBox,
    /// <summary>Fitted only with the last line widened by the extend factor.</summary>
    SingleLineFallback,
    /// <summary>Fitted at a reduced font scale.</summary>
    ReflowedScaled,
    /// <summary>Fitted at the current font size.</summary>
    ReflowedAtCurrentSize,
}
