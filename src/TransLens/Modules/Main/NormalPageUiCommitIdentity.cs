/*
 * Identifies a UI commit by frame sequence, plan revision, recognition epoch, translation
 * generation and commit sequence. Each factory fills in the fields its path knows and sets the
 * rest to -1, and nullable inputs also fall back to -1. Record struct equality compares all five
 * fields, so two identities match only when every field agrees.
 */
namespace TransLens.Modules.Main
{
    internal readonly record struct NormalPageUiCommitIdentity(
        long FrameSequence,
        long PlanRevision,
        long RecognitionEpoch,
        long TranslationGeneration,
        long CommitSequence)
    {
        /// <summary>
        /// The unified path has no translation generation, and it is the only factory that carries
        /// a commit sequence.
        /// </summary>
        public static NormalPageUiCommitIdentity ForUnifiedFrame(
            long? planSourceSequence,
            long? planRevision,
            long? recognitionEpoch,
            long commitSequence)
            => new(
                FrameSequence: planSourceSequence ?? -1,
                PlanRevision: planRevision ?? -1,
                RecognitionEpoch: recognitionEpoch ?? -1,
                TranslationGeneration: -1,
                CommitSequence: commitSequence);

        public static NormalPageUiCommitIdentity ForInitialRecognition(
            long? sourceSequence,
            long recognitionEpoch,
            long translationGeneration)
            => new(
                FrameSequence: sourceSequence ?? -1,
                PlanRevision: -1,
                RecognitionEpoch: recognitionEpoch,
                TranslationGeneration: translationGeneration,
                CommitSequence: -1);

        /// <summary>
        /// Only the translation generation is known, so legacy identities differ from each other
        /// only by generation.
        /// </summary>
        public static NormalPageUiCommitIdentity ForLegacy(long translationGeneration)
            => new(
                FrameSequence: -1,
                PlanRevision: -1,
                RecognitionEpoch: -1,
                TranslationGeneration: translationGeneration,
                CommitSequence: -1);
    }
}
