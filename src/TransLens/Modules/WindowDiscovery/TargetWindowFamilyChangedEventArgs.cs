namespace TransLens.Modules.WindowDiscovery;

/// <summary>
/// 一次有效进程家族刷新导致的增删通知。
/// </summary>
/// <param name="AddedProcessIds">本次刷新相对上一次快照新增的进程号。</param>
/// <param name="RemovedProcessIds">本次刷新相对上一次快照已经消失的进程号。</param>
internal sealed record TargetWindowFamilyChangedEventArgs(
    IntPtr RootWindow,
    string TargetName,
    TargetWindowFamilySnapshot Snapshot,
    IReadOnlyCollection<uint> AddedProcessIds,
    IReadOnlyCollection<uint> RemovedProcessIds);
