/* Temporary declarations of types other areas own (np, reflowtranslate); the lead deletes this file at merge. */
namespace TransLens.Modules.Main
{
    internal enum OnlineTranslationRecoveryAction
    {
        None, UserAccountAction, UserCredentialAction, RetryTransient, CheckNetwork, ContentFallback,
        UnknownProviderRejection, PersistentFailure, RetryThenFallback, CircuitRetry, NoRecovery,
    }

    internal sealed class NormalPageScrollCoordinator
    {
        public NormalPageScrollObservation ObserveAcceptedFrame(long sourceSequence, long acceptedTimestamp, TransLens.VerticalFrameFeatures features, ReadOnlySpan<bool> regionMask) => throw new NotImplementedException();
    }
}

namespace TransLens.Modules.Translate
{
    public enum TranslationScenario { NormalPage, Game, Video, Subtitle, Unknown, Scene, Subtitles }
    public enum GameScanMode { SmartFullFrame, DialogueAreas }
    public readonly record struct SceneTranslationArea(bool Enabled, double X, double Y, double Width, double Height, string Name)
    {
        public bool IsEmpty => Width <= 0 || Height <= 0;
        public SceneTranslationArea Clamp() => this;
    }
}
