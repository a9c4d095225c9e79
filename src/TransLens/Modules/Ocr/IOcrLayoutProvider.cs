/*
 * Marks an OCR module that also gives the sentence layout of what it recognized: the line boxes,
 * grouped into items whose layout plans map each paragraph's text onto its lines. The sentence
 * reflow is used only with such a module (the hasLayoutProvider of SentenceReflowActivationPolicy).
 */
namespace TransLens.Modules;

/// <summary>An OCR module that gives the recognized lines with their paragraph layout.</summary>
internal interface IOcrLayoutProvider
{
    /// <summary>Recognizes the bitmap; the batch's TextRects are the line boxes, its items the paragraphs.</summary>
    ValueTask<OcrRecognitionBatch> RecognizeBatchAsync(Windows.Graphics.Imaging.SoftwareBitmap bitmap);
}
