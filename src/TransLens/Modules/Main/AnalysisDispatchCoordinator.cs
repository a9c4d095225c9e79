/*
 * Runs a three-state cycle, Idle to Scheduled to Running, so that at most one analysis is pending
 * and one is running. Callers use Request to learn whether to dispatch, TryBegin when the
 * dispatched work starts, and Complete when it ends. Requests made during a run collapse into a
 * single rerun flag rather than being counted.
 */
namespace TransLens.Modules.Main;

/// <summary>
/// 合并 OCR 完成事件和定时兜底事件，避免同一个 MainWindow 上并发复用同一份 OCR 缓冲区。
/// 调用方需要在同一个同步上下文中访问它；这里的锁只作为防守性约束保留。
/// </summary>
internal sealed class AnalysisDispatchCoordinator
{
    private readonly object sync = new();
    private AnalysisDispatchState state = AnalysisDispatchState.Idle;
    private bool rerunRequested;

    /// <summary>
    /// Returns true only on the Idle to Scheduled transition, which is the caller's cue to
    /// dispatch; repeated calls while Scheduled merge into that one pending run.
    /// </summary>
    public bool Request(bool rerunWhenRunning = true)
    {
        lock (sync)
        {
            switch (state)
            {
                case AnalysisDispatchState.Idle:
                    state = AnalysisDispatchState.Scheduled;
                    return true;
                case AnalysisDispatchState.Scheduled:
                    return false;
                // When rerunWhenRunning is false, a request during a run is simply dropped.
                case AnalysisDispatchState.Running:
                    if (rerunWhenRunning)
                    {
                        rerunRequested = true;
                    }
                    return false;
                default:
                    throw new InvalidOperationException("未知的分析调度状态。");
            }
        }
    }

    /// <summary>
    /// Returns false if the pending run was cancelled or already started, so the caller skips the
    /// work.
    /// </summary>
    public bool TryBegin()
    {
        lock (sync)
        {
            if (state != AnalysisDispatchState.Scheduled)
            {
                return false;
            }

            state = AnalysisDispatchState.Running;
            return true;
        }
    }

    /// <summary>
    /// A true result means the state is Scheduled again and the caller must start another run
    /// through TryBegin; several requests during one run yield only one rerun.
    /// </summary>
    public bool Complete()
    {
        lock (sync)
        {
            if (state != AnalysisDispatchState.Running)
            {
                return false;
            }

            if (rerunRequested)
            {
                rerunRequested = false;
                state = AnalysisDispatchState.Scheduled;
                return true;
            }

            state = AnalysisDispatchState.Idle;
            return false;
        }
    }

    /// <summary>
    /// Only a pending, unstarted run is cancelled; a Running analysis and its rerun flag are left
    /// intact.
    /// </summary>
    public void CancelScheduled()
    {
        lock (sync)
        {
            if (state == AnalysisDispatchState.Scheduled)
            {
                state = AnalysisDispatchState.Idle;
                rerunRequested = false;
            }
        }
    }

    private enum AnalysisDispatchState
    {
        Idle,
        Scheduled,
        Running,
    }
}
