/*
 * Pairs translated text with the display region it replaces: a scalar result links one request
 * identity to one replacement, and a group result holds a whole batch of replacements. The outcome
 * defaults to Translated, and the partial flag defaults to false.
 */
namespace TransLens.Modules.Main;

internal sealed record NormalPageDisplayReplacement(
    NormalPageDisplayRegionIdentity Identity,
    TextRect Text);

internal sealed record NormalPageScalarTranslationResult(
    NormalPageScalarRequestIdentity RequestIdentity,
    NormalPageDisplayReplacement Replacement,
    NormalPageTranslationOutcome Outcome = NormalPageTranslationOutcome.Translated);

/// <summary>
/// Complete, immutable replacement package for one recognition batch.
/// Replacements preserve recognition order, including same-displayed-text regions.
/// </summary>
internal sealed class NormalPageGroupTranslationResult
{
    internal NormalPageGroupTranslationResult(
        NormalPageTranslationRequestIdentity requestIdentity,
        IReadOnlyList<NormalPageDisplayReplacement> replacements,
        NormalPageTranslationOutcome outcome = NormalPageTranslationOutcome.Translated,
        bool hasPartialTranslation = false)
    {
        ArgumentNullException.ThrowIfNull(requestIdentity);
        ArgumentNullException.ThrowIfNull(replacements);

        RequestIdentity = requestIdentity;
        // The list is copied with ToArray before being wrapped, so later edits to the caller's
        // list do not reach this result. If a caller adds an item after construction, Replacements
        // keeps its original count. Order and duplicate entries are kept as given.
        Replacements = Array.AsReadOnly(replacements.ToArray());
        Outcome = outcome;
        HasPartialTranslation = hasPartialTranslation;
    }

    public NormalPageTranslationRequestIdentity RequestIdentity { get; }

    public IReadOnlyList<NormalPageDisplayReplacement> Replacements { get; }

    public NormalPageTranslationOutcome Outcome { get; }

    public bool HasPartialTranslation { get; }
}
