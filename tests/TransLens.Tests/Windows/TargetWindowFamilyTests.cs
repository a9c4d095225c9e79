/*
 * The target's process family over a process tree the test builds: the children started after
 * their parent belong to it, a reused process id and other programs do not, a refresh reports the
 * processes that came and went, and the family is dropped with its lease.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TransLens.Modules.WindowDiscovery;

namespace TransLens.Tests.Windows;

public sealed class TargetWindowFamilyTests
{
    [Fact]
    public void The_family_follows_the_process_tree()
    {
        var tree = new BuiltProcessTree { [100] = (0, 10), [101] = (100, 20), [102] = (101, 30), [103] = (100, 5), [200] = (0, 1) };
        using var family = tree.Coordinator();
        TargetWindowFamilyChangedEventArgs? change = null;
        family.FamilyChanged += (_, e) => change = e;

        var lease = family.Register(0x10, 100, "game");

        Assert.Equal([true, true, false, false], new uint[] { 101, 102, 103, 200 }.Select(pid => family.IsRelatedProcess(0x10, pid)));

        tree.Remove(102);
        tree[104] = (100, 40);
        family.RefreshNow();
        Assert.Equal([104u], change!.AddedProcessIds);
        Assert.Equal([102u], change.RemovedProcessIds);

        lease.Dispose();
        Assert.False(family.IsRelatedProcess(0x10, 100));
    }
}

/// <summary>A process tree the test builds: pid → (parent, start ticks).</summary>
internal sealed class BuiltProcessTree : Dictionary<uint, (uint Parent, long Started)>, IProcessTreeSnapshotProvider
{
    /// <summary>A coordinator over this tree that refreshes only when asked.</summary>
    public TargetWindowFamilyCoordinator Coordinator() => new(this, NullLogger<TargetWindowFamilyCoordinator>.Instance, Timeout.InfiniteTimeSpan);

    public IReadOnlyCollection<ProcessTreeEntry> CaptureTree() => [.. this.Select(p => new ProcessTreeEntry(p.Key, p.Value.Parent, $"p{p.Key}"))];

    public ProcessIdentity? TryGetIdentity(uint pid) => TryGetValue(pid, out var process) ? new ProcessIdentity(pid, process.Started, $"p{pid}") : null;
}
