/*
 * How one OCR recognition ended, as the recognition baseline reads it.
 */
namespace TransLens.Modules.Main;

/// <summary>How one OCR recognition ended.</summary>
internal enum OcrRecognitionCompletion
{
    /// <summary>The result may become the new baseline.</summary>
    Succeeded,
    /// <summary>The result must not be reused; the next frame recognizes again.</summary>
    RetryRequired,
}
