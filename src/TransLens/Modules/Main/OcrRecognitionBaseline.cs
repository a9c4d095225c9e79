namespace TransLens.Modules.Main;

/// <summary>
/// OCR 识别基线状态。
/// 管理"上一次 OCR 识别"的基准状态，包括帧哈希和块签名。
/// 本类只负责基线的条件判断和状态提交，不包含业务特定判断。
/// </summary>
internal sealed class OcrRecognitionBaseline
{
    /// <summary>
    /// 基线是否有有效值。
    /// </summary>
    public bool HasValue { get; private set; }

    /// <summary>
    /// 上一次 OCR 识别的帧哈希。
    /// </summary>
    public long FrameHash { get; private set; }

    /// <summary>
    /// 上一次 OCR 识别的块签名。
    /// </summary>
    private long[]? blockSignature;

    /// <summary>
    /// 块签名是否已捕获。
    /// </summary>
    public bool HasBlockSignature => blockSignature is not null;

    /// <summary>
    /// 上一次 OCR 识别的块签名（只读内存）。
    /// </summary>
    public ReadOnlyMemory<long> BlockSignature => blockSignature;

    /// <summary>
    /// 判断当前帧是否可以复用上一次基线。
    /// </summary>
    /// <param name="frameHash">当前帧哈希</param>
    /// <param name="canShowReusedTexts">是否允许显示复用文本</param>
    /// <returns>当前帧是否可以复用基线</returns>
    public bool CanReuse(long frameHash, bool canShowReusedTexts)
        => FrameChangePolicy.CanReuseMatchingFrameHash(
            HasValue,
            frameHash,
            FrameHash,
            canShowReusedTexts);

    /// <summary>
    /// 完成 OCR 识别，根据结果状态提交或重置基线。
    ///
    /// 使用 <see cref="OcrRecognitionCandidate"/> 传递帧哈希和块签名数据。
    /// </summary>
    /// <param name="completion">OCR 识别完成状态。</param>
    /// <param name="candidate">帧哈希和块签名候选数据。</param>
    public void Complete(OcrRecognitionCompletion completion, OcrRecognitionCandidate candidate)
    {
        // A retry clears the baseline so the next frame cannot reuse text from a recognition that
        // did not finish cleanly.
        if (completion == OcrRecognitionCompletion.RetryRequired)
        {
            Reset();
            return;
        }

        FrameHash = candidate.FrameHash;
        // The candidate's array is kept by reference, not copied; the caller must not change it
        // afterwards.
        blockSignature = candidate.BlockSignature;
        HasValue = true;
    }

    /// <summary>
    /// 使用原生观测状态提交或重置基线，避免调用方重复映射。
    /// </summary>
    public void CompleteObservation(
        NormalPageFrameObservationStatus status,
        OcrRecognitionCandidate candidate)
    {
        // Every observation status other than Succeeded is treated as retry-required and clears
        // the baseline.
        Complete(
            status == NormalPageFrameObservationStatus.Succeeded
                ? OcrRecognitionCompletion.Succeeded
                : OcrRecognitionCompletion.RetryRequired,
            candidate);
    }

    /// <summary>
    /// 重置基线。
    /// </summary>
    public void Reset()
    {
        HasValue = false;
        // Zero is stored only as a filler; HasValue is what marks the baseline empty.
        FrameHash = 0;
        blockSignature = null;
    }
}
