/*
 * Builds an immutable visual baseline from three parallel per-block lists plus the image size.
 * Each shorter TryCreate overload passes null for the next optional argument and forwards to the
 * longer one. The full overload validates the lists, copies them into private arrays and wraps
 * those arrays as read-only. The constructor is private, so instances come only from TryCreate.
 */
using System.Diagnostics.CodeAnalysis;

namespace TransLens.Modules.Main;

/// <summary>
/// Immutable downsampled continuous-page visual baseline. The copy is bounded by
/// MaxBlockCount and holds only copied signature, structure and occupancy values
/// together with the image size and the optional source proof, scroll publication
/// lease and recognition commit effects.
/// </summary>
internal sealed class NormalPageVisualBaseline
{
    /// <summary>
    /// This is an upper limit on the number of blocks per list. A list of 4096 entries is accepted,
    /// and 4097 is rejected.
    /// </summary>
    private const int MaxBlockCount = 4096;

    private NormalPageVisualBaseline(
        IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        NormalPageSourceProof? sourceProof,
        NormalPageScrollRecognitionPublicationLease? scrollRecognitionPublication,
        NormalPageRecognitionCommitEffects? recognitionCommitEffects)
    {
        Signature = signature;
        StructureSignature = structureSignature;
        OccupiedBlocks = occupiedBlocks;
        ImageWidth = imageWidth;
        ImageHeight = imageHeight;
        SourceProof = sourceProof;
        ScrollRecognitionPublication = scrollRecognitionPublication;
        RecognitionCommitEffects = recognitionCommitEffects;
    }

    public IReadOnlyList<long> Signature { get; }

    public IReadOnlyList<long> StructureSignature { get; }

    public IReadOnlyList<bool> OccupiedBlocks { get; }

    public int ImageWidth { get; }

    public int ImageHeight { get; }

    public NormalPageSourceProof? SourceProof { get; }

    internal NormalPageScrollRecognitionPublicationLease? ScrollRecognitionPublication { get; }

    internal NormalPageRecognitionCommitEffects? RecognitionCommitEffects { get; }

    /// <summary>
    /// This overload leaves the source proof, the publication lease and the commit effects all
    /// null.
    /// </summary>
    internal static bool TryCreate(
        IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        [NotNullWhen(true)] out NormalPageVisualBaseline? baseline)
        => TryCreate(
            signature,
            structureSignature,
            occupiedBlocks,
            imageWidth,
            imageHeight,
            sourceProof: null,
            out baseline);

    internal static bool TryCreate(
        IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        NormalPageSourceProof? sourceProof,
        [NotNullWhen(true)] out NormalPageVisualBaseline? baseline)
        => TryCreate(
            signature,
            structureSignature,
            occupiedBlocks,
            imageWidth,
            imageHeight,
            sourceProof,
            scrollRecognitionPublication: null,
            out baseline);

    internal static bool TryCreate(
        IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        NormalPageSourceProof? sourceProof,
        NormalPageScrollRecognitionPublicationLease? scrollRecognitionPublication,
        [NotNullWhen(true)] out NormalPageVisualBaseline? baseline)
        => TryCreate(
            signature,
            structureSignature,
            occupiedBlocks,
            imageWidth,
            imageHeight,
            sourceProof,
            scrollRecognitionPublication,
            recognitionCommitEffects: null,
            out baseline);

    internal static bool TryCreate(
        IReadOnlyList<long> signature,
        IReadOnlyList<long> structureSignature,
        IReadOnlyList<bool> occupiedBlocks,
        int imageWidth,
        int imageHeight,
        NormalPageSourceProof? sourceProof,
        NormalPageScrollRecognitionPublicationLease? scrollRecognitionPublication,
        NormalPageRecognitionCommitEffects? recognitionCommitEffects,
        [NotNullWhen(true)] out NormalPageVisualBaseline? baseline)
    {
        // A null list throws rather than returning false. The proof, lease and effects arguments
        // may be null.
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(structureSignature);
        ArgumentNullException.ThrowIfNull(occupiedBlocks);

        // The out value is cleared first, so every false return leaves baseline null, as
        // NotNullWhen(true) expects.
        baseline = null;
        // All three lists must have the same non-zero length, no larger than MaxBlockCount, and
        // both image sides must be positive. For example, 100 signature, 100 structure and 99
        // occupancy entries return false. A width of 0 also returns false.
        if (signature.Count == 0
            || signature.Count != structureSignature.Count
            || signature.Count != occupiedBlocks.Count
            || signature.Count > MaxBlockCount
            || imageWidth <= 0
            || imageHeight <= 0)
        {
            return false;
        }

        long[] signatureCopy = new long[signature.Count];
        long[] structureCopy = new long[structureSignature.Count];
        bool[] occupiedCopy = new bool[occupiedBlocks.Count];
        try
        {
            // One index walks all three lists, which relies on the equal counts checked above. If
            // a list shrinks during the loop, its indexer throws, and the handler below catches
            // that.
            for (int i = 0; i < signatureCopy.Length; i++)
            {
                signatureCopy[i] = signature[i];
                structureCopy[i] = structureSignature[i];
                occupiedCopy[i] = occupiedBlocks[i];
            }
        }
        // Indexes change only if a concurrent list implementation violates its contract.
        catch (Exception exception) when (exception is ArgumentOutOfRangeException
            or IndexOutOfRangeException
            or InvalidOperationException)
        {
            // The partly filled arrays are discarded and baseline stays null. Exceptions of other
            // types still propagate to the caller.
            return false;
        }

        // The arrays are reachable only through the read-only wrappers, so the stored values
        // cannot change. The proof, lease and effects objects are stored as the same references
        // that were passed in.
        baseline = new NormalPageVisualBaseline(
            Array.AsReadOnly(signatureCopy),
            Array.AsReadOnly(structureCopy),
            Array.AsReadOnly(occupiedCopy),
            imageWidth,
            imageHeight,
            sourceProof,
            scrollRecognitionPublication,
            recognitionCommitEffects);
        return true;
    }
}
