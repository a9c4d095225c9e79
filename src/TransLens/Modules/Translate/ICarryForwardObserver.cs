/*
 * Receives each translation that TranslationFrameStabilizer carries from the previous frame onto
 * a new OCR rect (the frame diagnostics log them).
 */
namespace TransLens.Modules.Translate;

/// <summary>Told of each carried-forward translation.</summary>
internal interface ICarryForwardObserver
{
    /// <summary>
    /// <paramref name="candidate"/>'s translation was adopted for <paramref name="current"/>;
    /// <paramref name="candidateReuseCount"/> counts the current rects that adopted it so far.
    /// </summary>
    void OnCandidateAdopted(
        TextRect current,
        TextRect candidate,
        string? appliedTranslatedText,
        double overlapScore,
        int editDistance,
        bool numberTokensMatch,
        int candidateReuseCount);
}
