/*
 * Works out which processes belong to a target program by walking parent-to-child links
 * breadth-first from a root process. Build returns a TargetWindowFamilySnapshot that keeps only
 * children with a known identity that did not start before their parent. If the root's recorded
 * start time no longer matches its current one, Build returns the root alone.
 * FindCandidateProcessIds does the same walk on bare IDs, with no identity or time checks. Both
 * walks ignore tree entries whose ID is 0 or whose parent is themselves.
 */
namespace TransLens.Modules.WindowDiscovery;

internal readonly record struct ProcessTreeEntry(
    uint ProcessId,
    uint ParentProcessId,
    string ProcessName);

/// <summary>
/// The graph code treats a StartedAtUtcTicks of 0 as an unknown start time, and any start-time
/// check that involves it passes.
/// </summary>
internal readonly record struct ProcessIdentity(
    uint ProcessId,
    long StartedAtUtcTicks,
    string ProcessName);

/// <summary>
/// ProcessIds is copied from the dictionary keys once, in the constructor.
/// </summary>
internal sealed class TargetWindowFamilySnapshot
{
    public TargetWindowFamilySnapshot(
        ProcessIdentity root,
        IReadOnlyDictionary<uint, ProcessIdentity> processes)
    {
        Root = root;
        Processes = processes;
        ProcessIds = processes.Keys.ToArray();
    }

    public ProcessIdentity Root { get; }

    public IReadOnlyDictionary<uint, ProcessIdentity> Processes { get; }

    public IReadOnlyCollection<uint> ProcessIds { get; }

    public bool Contains(uint processId) => Processes.ContainsKey(processId);
}

internal static class TargetWindowFamilyGraph
{
    public static TargetWindowFamilySnapshot Build(
        ProcessIdentity root,
        IReadOnlyCollection<ProcessTreeEntry> tree,
        IReadOnlyDictionary<uint, ProcessIdentity> identities)
    {
        // If the root's ID now maps to an identity with different start ticks, the ID names
        // another process, so no children are collected. The check is skipped when the root's own
        // ticks are 0 or its ID is absent from identities; the snapshot keeps the passed root, not
        // currentRoot.
        if (identities.TryGetValue(root.ProcessId, out var currentRoot)
            && root.StartedAtUtcTicks != 0
            && currentRoot.StartedAtUtcTicks != root.StartedAtUtcTicks)
        {
            return RootOnly(root);
        }

        var childrenByParent = tree
            .Where(entry => entry.ProcessId != 0 && entry.ProcessId != entry.ParentProcessId)
            .GroupBy(entry => entry.ParentProcessId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var snapshot = new Dictionary<uint, ProcessIdentity>
        {
            [root.ProcessId] = root,
        };
        var queue = new Queue<uint>();
        queue.Enqueue(root.ProcessId);

        // An ID is expanded only if it has children and is already in the snapshot, because its
        // stored identity supplies the parent start time.
        while (queue.TryDequeue(out var parentProcessId))
        {
            if (!childrenByParent.TryGetValue(parentProcessId, out var children)
                || !snapshot.TryGetValue(parentProcessId, out var parentIdentity))
            {
                continue;
            }

            foreach (var child in children)
            {
                // A child is skipped if it was already collected, which stops repeated entries and
                // cycles. It is also skipped if it has no identity, or if it started before its
                // parent: with parent ticks 500, child ticks 400 is rejected.
                if (snapshot.ContainsKey(child.ProcessId)
                    || !identities.TryGetValue(child.ProcessId, out var childIdentity)
                    || !StartedAfterParent(childIdentity, parentIdentity))
                {
                    continue;
                }

                snapshot.Add(childIdentity.ProcessId, childIdentity);
                queue.Enqueue(childIdentity.ProcessId);
            }
        }

        return new TargetWindowFamilySnapshot(root, snapshot);
    }

    /// <summary>
    /// Every ID reachable from the root is returned, and the root is included even when it does not
    /// appear in the tree.
    /// </summary>
    public static IReadOnlyCollection<uint> FindCandidateProcessIds(
        uint rootProcessId,
        IReadOnlyCollection<ProcessTreeEntry> tree)
    {
        var childrenByParent = tree
            .Where(entry => entry.ProcessId != 0 && entry.ProcessId != entry.ParentProcessId)
            .GroupBy(entry => entry.ParentProcessId)
            .ToDictionary(group => group.Key, group => group.Select(entry => entry.ProcessId).ToArray());
        var result = new HashSet<uint> { rootProcessId };
        var queue = new Queue<uint>();
        queue.Enqueue(rootProcessId);

        while (queue.TryDequeue(out var parentProcessId))
        {
            if (!childrenByParent.TryGetValue(parentProcessId, out var children))
            {
                continue;
            }

            foreach (var child in children)
            {
                // HashSet.Add returns false for an ID already seen, so each ID is queued and
                // expanded at most once.
                if (result.Add(child))
                {
                    queue.Enqueue(child);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Zero ticks on either side pass, and equal ticks pass too.
    /// </summary>
    private static bool StartedAfterParent(ProcessIdentity child, ProcessIdentity parent)
    {
        return child.StartedAtUtcTicks == 0 || parent.StartedAtUtcTicks == 0
            || child.StartedAtUtcTicks >= parent.StartedAtUtcTicks;
    }

    private static TargetWindowFamilySnapshot RootOnly(ProcessIdentity root)
    {
        return new TargetWindowFamilySnapshot(
            root,
            new Dictionary<uint, ProcessIdentity>
            {
                [root.ProcessId] = root,
            });
    }
}
