/*
 * Picks the translation target that owns the session. A lone target wins first, then an exact
 * foreground match, then the single target related to the foreground window. A result of -1 means
 * there is no unambiguous choice.
 */
namespace TransLens.Modules.Main;

/// <summary>
/// Selects the translation window that owns the active session.
/// </summary>
public static class CurrentTranslationSelectionPolicy
{
    public static int SelectIndex(
        IReadOnlyList<nint> targets,
        nint foregroundWindow,
        Func<nint, nint, bool> isRelatedWindow)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(isRelatedWindow);

        // A single target is chosen without checking the foreground window.
        if (targets.Count == 1)
            return 0;

        for (var index = 0; index < targets.Count; index++)
        {
            if (targets[index] == foregroundWindow)
                return index;
        }

        var relatedIndex = -1;
        for (var index = 0; index < targets.Count; index++)
        {
            if (!isRelatedWindow(targets[index], foregroundWindow))
                continue;

            // A second related target makes the choice ambiguous, so none is picked.
            if (relatedIndex >= 0)
                return -1;

            relatedIndex = index;
        }

        return relatedIndex;
    }
}
