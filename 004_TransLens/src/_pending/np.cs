// Temporary declarations of types other areas own (np area); the lead deletes this file at merge.
namespace TransLens.Modules.Translate
{
    public enum TranslationScenario { Unknown, NormalPage, Video, Game, Scene, Subtitles, Subtitle }
    internal interface ICarryForwardObserver
    {
        void OnCandidateAdopted(TextRect current, TextRect candidate, string? appliedTranslatedText, double overlapScore, int editDistance, bool numberTokensMatch, int candidateReuseCount);
    }
}
namespace TransLens.Modules
{
    public interface ICacheModule
    {
        bool Contains(string src, double? fuzzyMatchThreshold = null, string? fuzzyNamespace = null, bool rejectGrowingText = true);
        string Get(string src);
        void AddRange(IEnumerable<(string Src, string Dst)> pairs);
    }
}
namespace TransLens.Modules.Reflow
{
    public enum ReflowOutcome { ReflowedAtCurrentSize, ReflowedScaled, SingleLineFallback, FallbackWholeBox }
}
namespace TransLens.Modules.Main
{
    internal enum OcrRecognitionCompletion { Succeeded, RetryRequired }
}
