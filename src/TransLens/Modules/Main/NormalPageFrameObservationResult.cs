namespace TransLens.Modules.Main;

/// <summary>
/// 帧观测结果，包含状态码和观测数据。
/// 这是纯数据记录，不负责状态校验。
/// </summary>
/// <param name="Status">帧观测状态。</param>
/// <param name="Observation">帧观测数据。</param>
internal readonly record struct NormalPageFrameObservationResult(
    NormalPageFrameObservationStatus Status,
    NormalPageFrameObservation Observation
);
