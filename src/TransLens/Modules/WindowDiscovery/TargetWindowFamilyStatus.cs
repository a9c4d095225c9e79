namespace TransLens.Modules.WindowDiscovery;

/// <summary>复制式状态快照，避免 UI 代码访问可变家族字典。</summary>
internal readonly record struct TargetWindowFamilyStatus(
    int TargetCount,
    int ProcessCount,
    DateTimeOffset LastRefreshedAtUtc);
