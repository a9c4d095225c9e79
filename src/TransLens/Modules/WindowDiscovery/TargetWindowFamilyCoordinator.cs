/*
 * Tracks, for each registered root window, the set of processes related to its root process,
 * rebuilt from a process-tree capture on a timer that runs while registrations exist. Register
 * stores a root-only snapshot, arms the timer on the first entry (for a finite interval) and
 * triggers an immediate refresh. Each refresh copies the registrations under the lock, reads the
 * process tree outside it, and writes the new snapshots back only if the registration's token
 * still matches. Differences between the old and new process id sets raise FamilyChanged and
 * StatusChanged. The lease returned by Register removes its entry once when disposed, and the last
 * removal disarms the timer.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace TransLens.Modules.WindowDiscovery;

/// <summary>
/// 维护单个或多个已确定 Windows 捕获目标的进程家族并按 2s 刷新关系图。
/// </summary>
public sealed class TargetWindowFamilyCoordinator : IDisposable
{
    /// <summary>2 秒进程图刷新间隔。</summary>
    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromSeconds(2);

    private readonly IProcessTreeSnapshotProvider processTree;
    private readonly ILogger<TargetWindowFamilyCoordinator> logger;
    private readonly TimeSpan refreshInterval;
    private readonly Timer timer;
    private readonly object gate = new();
    /// <summary>
    /// Keyed by root window, so registering the same window again replaces the entry and its token;
    /// the older lease then no longer matches and its Dispose does nothing.
    /// </summary>
    private readonly Dictionary<IntPtr, Registration> registrations = [];
    private DateTimeOffset lastRefreshedAtUtc;
    /// <summary>
    /// Holds 0 when idle and 1 while a refresh runs; it is swapped atomically so overlapping timer
    /// ticks and RefreshNow calls skip rather than queue.
    /// </summary>
    private int refreshActive;
    private bool disposed;

    /// <summary>
    /// 兼容现有 DI 的 Windows 生产构造；内部构造用于注入进程图与刷新间隔。
    /// </summary>
    public TargetWindowFamilyCoordinator(ILogger<TargetWindowFamilyCoordinator> logger)
        : this(new WindowsProcessTreeSnapshotProvider(), logger, DefaultRefreshInterval)
    {
    }

    internal TargetWindowFamilyCoordinator(
        IProcessTreeSnapshotProvider processTree,
        ILogger<TargetWindowFamilyCoordinator> logger,
        TimeSpan refreshInterval)
    {
        this.processTree = processTree;
        this.logger = logger;
        this.refreshInterval = refreshInterval;
        // The timer is created disarmed, with infinite due time and period; Register arms it and
        // each tick calls RefreshNow.
        timer = new Timer(_ => RefreshNow(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>进程家族增删时触发；事件只包含不可变增量，订阅方不得反向修改协调器状态。</summary>
    internal event EventHandler<TargetWindowFamilyChangedEventArgs>? FamilyChanged;

    /// <summary>登记、注销或家族变化时触发，供订阅方拉取状态快照。</summary>
    internal event EventHandler? StatusChanged;

    /// <summary>登记一个当前目标窗口及其进程家族。</summary>
    internal TargetWindowFamilyLease Register(IntPtr rootWindow, uint rootProcessId, string targetName)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (rootWindow == IntPtr.Zero)
        {
            throw new ArgumentException("目标窗口句柄不能为空。", nameof(rootWindow));
        }

        ArgumentOutOfRangeException.ThrowIfZero(rootProcessId);
        var token = Guid.NewGuid();
        // If the provider cannot resolve the root process, a fallback identity built from the
        // given pid and target name is used so registration still succeeds.
        var rootIdentity = processTree.TryGetIdentity(rootProcessId) ?? new ProcessIdentity(rootProcessId, 0, targetName);
        lock (gate)
        {
            // Starts with a snapshot holding only the root, so IsRelatedProcess answers for the
            // root before the first refresh finishes.
            registrations[rootWindow] = new Registration(
                token,
                targetName,
                rootIdentity,
                RootOnly(rootIdentity));

            // Only the first registration arms the timer and later ones share it; an infinite
            // interval leaves it disarmed, so refreshes then happen only through RefreshNow.
            if (registrations.Count == 1 && refreshInterval != Timeout.InfiniteTimeSpan)
            {
                timer.Change(refreshInterval, refreshInterval);
            }
        }

        // Runs outside the lock; if a refresh is already in progress this call returns at once,
        // and the new entry keeps its root-only snapshot until the next pass.
        RefreshNow();
        logger.LogInformation(
            "开始监控目标窗口家族。Target={Target}, RootPid={RootPid}",
            targetName,
            rootProcessId);
        StatusChanged?.Invoke(this, EventArgs.Empty);
        return new TargetWindowFamilyLease(this, rootWindow, token);
    }

    /// <summary>判断 Windows PID 是否属于该目标当前有效家族快照。</summary>
    internal bool IsRelatedProcess(IntPtr rootWindow, uint processId)
    {
        lock (gate)
        {
            return registrations.TryGetValue(rootWindow, out var registration) && registration.Snapshot.Contains(processId);
        }
    }

    /// <summary>按根窗口精确获取当前有效快照；未登记目标返回 null。</summary>
    internal TargetWindowFamilySnapshot? GetSnapshot(IntPtr rootWindow)
    {
        lock (gate)
        {
            return registrations.TryGetValue(rootWindow, out var registration) ? registration.Snapshot : null;
        }
    }

    /// <summary>获取线程安全的状态快照。</summary>
    internal TargetWindowFamilyStatus GetStatus()
    {
        lock (gate)
        {
            return new TargetWindowFamilyStatus(
                registrations.Count,
                registrations.Values.SelectMany(registration => registration.Snapshot.ProcessIds).Distinct().Count(),
                lastRefreshedAtUtc);
        }
    }

    /// <summary>立即刷新已登记目标；启动登记与 2 秒周期任务共用的刷新入口，同一时间只运行一次。</summary>
    internal void RefreshNow()
    {
        // Exchange returns the previous value, so only the caller that flips 0 to 1 proceeds;
        // every other concurrent caller returns.
        if (disposed || Interlocked.Exchange(ref refreshActive, 1) != 0)
        {
            return;
        }

        try
        {
            RegistrationView[] targets;
            lock (gate)
            {
                // The copy is taken under the lock so the slow tree capture and identity lookups
                // below run without holding gate.
                targets = registrations
                    .Select(pair => new RegistrationView(pair.Key, pair.Value.Token, pair.Value.TargetName, pair.Value.RootIdentity, pair.Value.Snapshot))
                    .ToArray();
            }

            if (targets.Length == 0)
            {
                return;
            }

            // One tree capture is shared by every target in this pass.
            var nodes = processTree.CaptureTree();
            foreach (var registration in targets)
            {
                var candidateIds = TargetWindowFamilyGraph.FindCandidateProcessIds(registration.RootIdentity.ProcessId, nodes);
                var identities = new Dictionary<uint, ProcessIdentity>();
                foreach (var processId in candidateIds)
                {
                    // A failed lookup for the root falls back to the stored root identity; any
                    // other candidate whose lookup fails is left out of the identity map.
                    var identity = processId == registration.RootIdentity.ProcessId
                        ? processTree.TryGetIdentity(processId) ?? registration.RootIdentity
                        : processTree.TryGetIdentity(processId);
                    if (identity is not null)
                    {
                        identities[processId] = identity.Value;
                    }
                }

                var snapshot = TargetWindowFamilyGraph.Build(registration.RootIdentity, nodes, identities);
                UpdateRegistration(registration, snapshot);
            }

            // The timestamp only advances when the whole pass completes without an exception.
            lock (gate)
            {
                lastRefreshedAtUtc = DateTimeOffset.UtcNow;
            }
        }
        catch (Exception ex)
        {
            // An exception from the capture or from any target ends the pass; targets already
            // updated keep their new snapshots and the rest keep their previous ones.
            logger.LogWarning(ex, "目标窗口家族刷新失败，保留上一次有效快照。");
        }
        finally
        {
            // Reset in finally so a failed pass never blocks later refreshes.
            Volatile.Write(ref refreshActive, 0);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // After this, RefreshNow returns early and Register throws; leases disposed later find
            // no entry and do nothing.
            disposed = true;
            registrations.Clear();
        }

        // Disposed outside the lock; a tick already in flight finds the registrations cleared and
        // has nothing to update.
        timer.Dispose();
    }

    private void UpdateRegistration(RegistrationView registration, TargetWindowFamilySnapshot snapshot)
    {
        uint[] added;
        uint[] removed;
        lock (gate)
        {
            // The token check discards results for an entry that was removed or replaced during
            // the pass, such as a window registered again with a new token.
            if (!registrations.TryGetValue(registration.RootWindow, out var current) || current.Token != registration.Token)
            {
                return;
            }

            // Set differences against the stored snapshot; old {100,200} and new {100,300} give
            // added {300} and removed {200}.
            added = snapshot.ProcessIds.Except(current.Snapshot.ProcessIds).ToArray();
            removed = current.Snapshot.ProcessIds.Except(snapshot.ProcessIds).ToArray();
            current.Snapshot = snapshot;
        }

        // The new snapshot is stored even when nothing changed, but no events are raised.
        if (added.Length == 0 && removed.Length == 0)
        {
            return;
        }

        logger.LogInformation(
            "目标窗口家族已更新。Target={Target}, RootPid={RootPid}, Added={Added}, Removed={Removed}, ProcessCount={ProcessCount}",
            registration.TargetName,
            registration.RootIdentity.ProcessId,
            string.Join(',', added),
            string.Join(',', removed),
            snapshot.ProcessIds.Count);
        // Events are raised outside the lock, so handlers can call GetSnapshot or GetStatus
        // without blocking on gate; they run on whichever thread performed the refresh.
        FamilyChanged?.Invoke(this, new TargetWindowFamilyChangedEventArgs(
            registration.RootWindow,
            registration.TargetName,
            snapshot,
            added,
            removed));
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Unregister(IntPtr rootWindow, Guid token)
    {
        string? targetName = null;
        uint rootProcessId = 0;
        lock (gate)
        {
            // A stale token from a replaced registration is ignored so it cannot remove the newer
            // entry.
            if (!registrations.TryGetValue(rootWindow, out var registration) || registration.Token != token)
            {
                return;
            }

            targetName = registration.TargetName;
            rootProcessId = registration.RootIdentity.ProcessId;
            registrations.Remove(rootWindow);
            if (registrations.Count == 0)
            {
                // Disarms the timer once nothing is registered; the next Register arms it again.
                timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        logger.LogInformation("停止监控目标窗口家族。Target={Target}, RootPid={RootPid}", targetName, rootProcessId);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private static TargetWindowFamilySnapshot RootOnly(ProcessIdentity root)
    {
        return new TargetWindowFamilySnapshot(root, new Dictionary<uint, ProcessIdentity> { [root.ProcessId] = root });
    }

    /// <summary>可变 Windows handle/root identity 登记；当前有效快照按根窗口隔离。</summary>
    private sealed class Registration
    {
        public Registration(Guid token, string targetName, ProcessIdentity rootIdentity, TargetWindowFamilySnapshot snapshot)
        {
            Token = token;
            TargetName = targetName;
            RootIdentity = rootIdentity;
            Snapshot = snapshot;
        }

        public Guid Token { get; }

        public string TargetName { get; }

        public ProcessIdentity RootIdentity { get; }

        /// <summary>
        /// The only mutable member; it is written under gate in UpdateRegistration.
        /// </summary>
        public TargetWindowFamilySnapshot Snapshot { get; set; }
    }

    /// <summary>刷新任务启动时读取的稳定边界，避免在持锁状态下读取进程图。</summary>
    private sealed record RegistrationView(
        IntPtr RootWindow,
        Guid Token,
        string TargetName,
        ProcessIdentity RootIdentity,
        TargetWindowFamilySnapshot Snapshot);

    /// <summary>释放时注销登记；最后一个登记注销后停止周期任务。</summary>
    internal sealed class TargetWindowFamilyLease : IDisposable
    {
        private IntPtr rootWindow;
        private Guid token;
        private TargetWindowFamilyCoordinator? owner;

        public TargetWindowFamilyLease(TargetWindowFamilyCoordinator owner, IntPtr rootWindow, Guid token)
        {
            this.rootWindow = rootWindow;
            this.token = token;
            this.owner = owner;
        }

        public void Dispose()
        {
            // Swapping the owner to null lets only the first Dispose call reach Unregister, even
            // when calls race.
            Interlocked.Exchange(ref owner, null)?.Unregister(
                rootWindow,
                token);
        }
    }
}
