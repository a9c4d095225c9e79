namespace TransLens.Modules.Main;

/// <summary>
/// OCR 识别候选数据，包含帧哈希和块签名。
/// 这是纯数据记录，用于在获取 OCR 结果后传入基线完成方法。
/// 调用方负责提供已经计算好的哈希和签名。
/// </summary>
/// <param name="FrameHash">帧内容的哈希值。</param>
/// <param name="BlockSignature">图像块签名数组，使用 long[]。</param>
internal readonly record struct OcrRecognitionCandidate(
    long FrameHash,
    long[] BlockSignature
);
