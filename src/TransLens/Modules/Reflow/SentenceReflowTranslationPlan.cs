namespace TransLens.Modules.Reflow;

/// <summary>
/// Immutable unit/cache plan produced before network or model work. The owning
/// display binding is kept beside it so a worker can validate that the very same
/// display set is still visible before committing engine output.
/// </summary>
internal sealed record SentenceReflowTranslationPlan(
    SentenceReflowLayoutBinding Binding,
    string TranslationContext,
    IReadOnlyList<string> Units,
    IReadOnlyList<string> CacheKeys,
    bool TargetUsesSpaces)
{
    /// <summary>
    /// Convenience overload that takes its context from the binding's parent. A null Binding or
    /// Parent gives an empty context instead of throwing.
    /// </summary>
    public SentenceReflowTranslationPlan(
        SentenceReflowLayoutBinding Binding,
        IReadOnlyList<string> Units,
        IReadOnlyList<string> CacheKeys,
        bool TargetUsesSpaces)
        : this(Binding, Binding?.Parent?.Context ?? string.Empty, Units, CacheKeys, TargetUsesSpaces) { }
}
