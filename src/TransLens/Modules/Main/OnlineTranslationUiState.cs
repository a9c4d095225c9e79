/*
 * Turns each finished online translation request into a UI decision: the text to display, the
 * recovery action, an optional notice, and whether to show a one-time prompt with three button
 * captions. CompleteFailure is the only writer of the shared failure state, and it updates that
 * state under one lock. ShouldQueue and ShouldQueueAll read the same state to refuse new work
 * while the queue is paused or a key has failed. Reset, or PrepareRetry, which is the same call,
 * clears all of it so that queueing resumes and prompts can appear again.
 */
namespace TransLens.Modules.Main;

internal sealed class OnlineTranslationUiState
{
    internal const string ActionRequiredTitle = "在线翻译需要处理";

    private readonly object syncRoot = new();
    /// <summary>
    /// Request keys whose failure paused the queue, compared ordinally, so keys that differ only in
    /// letter case are different entries.
    /// </summary>
    private readonly HashSet<string> failedRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// Blocking actions already prompted since the last Reset; Add returning false is what silences
    /// a repeat prompt.
    /// </summary>
    private readonly HashSet<OnlineTranslationRecoveryAction> shownActions = [];
    /// <summary>
    /// First blocking action since the last Reset; later blocking failures do not overwrite it.
    /// </summary>
    private OnlineTranslationRecoveryAction blockingAction;
    /// <summary>
    /// Once set, both queue checks refuse every key until Reset clears it.
    /// </summary>
    private bool isQueuePaused;

    public OnlineTranslationUiDecision CompleteFailure(
        string requestKey,
        string sourceText,
        string currentTranslation,
        OnlineTranslationTerminalResult terminalResult,
        OnlineTranslationRecoveryPlan? recoveryPlan = null)
    {
        ArgumentNullException.ThrowIfNull(requestKey);
        ArgumentNullException.ThrowIfNull(sourceText);
        ArgumentNullException.ThrowIfNull(terminalResult);

        // Success touches no shared state; a null or whitespace translation falls back to the
        // source text.
        if (terminalResult.Terminal == OnlineTranslationTerminal.Success)
        {
            return new OnlineTranslationUiDecision(
                StopBusy: true,
                DisplayText: string.IsNullOrWhiteSpace(currentTranslation) ? sourceText : currentTranslation,
                RecoveryAction: OnlineTranslationRecoveryAction.None,
                ShowMessage: false);
        }

        lock (syncRoot)
        {
            // Escalation wins over the plan's own action and maps to PersistentFailure; with no
            // plan, OnlineTranslationFailurePolicy.DecideRecovery chooses from the terminal
            // result.
            var recovery = recoveryPlan is { ShouldEscalate: true }
                ? OnlineTranslationRecoveryAction.PersistentFailure
                : recoveryPlan?.Action
                    ?? OnlineTranslationFailurePolicy.DecideRecovery(terminalResult);
            // Suppression covers RetryTransient and CheckNetwork as well, so those pause the queue
            // and show a notice but never a prompt.
            var suppressUntilRecovery = ShouldSuppressUntilRecovery(recovery);
            if (suppressUntilRecovery)
            {
                failedRequests.Add(requestKey);
                isQueuePaused = true;
            }

            if (IsBlockingAction(recovery) && blockingAction == OnlineTranslationRecoveryAction.None)
            {
                blockingAction = recovery;
            }

            // Example: the first UserCredentialAction failure adds to shownActions and returns the
            // message and three captions; a second one returns ShowMessage false with null
            // captions until Reset.
            var shouldNotify = IsBlockingAction(recovery) && shownActions.Add(recovery);
            return new OnlineTranslationUiDecision(
                StopBusy: true,
                DisplayText: string.IsNullOrWhiteSpace(currentTranslation) ? sourceText : currentTranslation,
                RecoveryAction: recovery,
                ShowMessage: shouldNotify,
                Message: shouldNotify ? GetMessage(recovery) : null,
                Notice: GetNotice(recovery),
                PrimaryButtonText: shouldNotify ? "重试" : null,
                SecondaryButtonText: shouldNotify ? "去设置" : null,
                CloseButtonText: shouldNotify ? "稍后处理" : null);
        }
    }

    public bool ShouldQueue(string requestKey)
    {
        ArgumentNullException.ThrowIfNull(requestKey);
        lock (syncRoot)
        {
            return !isQueuePaused && !failedRequests.Contains(requestKey);
        }
    }

    public bool ShouldQueueAll(IEnumerable<string> requestKeys)
    {
        ArgumentNullException.ThrowIfNull(requestKeys);
        lock (syncRoot)
        {
            if (isQueuePaused)
            {
                return false;
            }

            // An empty sequence passes when not paused; the loop stops at the first failed key, so
            // later keys, even null ones, are not checked.
            foreach (var requestKey in requestKeys)
            {
                ArgumentNullException.ThrowIfNull(requestKey);
                if (failedRequests.Contains(requestKey))
                {
                    return false;
                }
            }

            return true;
        }
    }

    public void Reset()
    {
        lock (syncRoot)
        {
            failedRequests.Clear();
            shownActions.Clear();
            blockingAction = OnlineTranslationRecoveryAction.None;
            isQueuePaused = false;
        }
    }

    /// <summary>
    /// A retry also clears shownActions, so the same prompt can show again on the next failure.
    /// </summary>
    public void PrepareRetry() => Reset();

    /// <summary>
    /// The four actions that raise a prompt; all of them also suppress queueing.
    /// </summary>
    private static bool IsBlockingAction(OnlineTranslationRecoveryAction action) =>
        action is
        OnlineTranslationRecoveryAction.UserAccountAction or
        OnlineTranslationRecoveryAction.UserCredentialAction or
        OnlineTranslationRecoveryAction.PersistentFailure or
        OnlineTranslationRecoveryAction.UnknownProviderRejection;

    private static bool ShouldSuppressUntilRecovery(OnlineTranslationRecoveryAction action) =>
        action is
        OnlineTranslationRecoveryAction.UserAccountAction or
        OnlineTranslationRecoveryAction.UserCredentialAction or
        OnlineTranslationRecoveryAction.RetryTransient or
        OnlineTranslationRecoveryAction.CheckNetwork or
        OnlineTranslationRecoveryAction.PersistentFailure or
        OnlineTranslationRecoveryAction.UnknownProviderRejection;

    /// <summary>
    /// Only called when a prompt is shown, so its input is one of the blocking actions;
    /// PersistentFailure and UnknownProviderRejection share one text.
    /// </summary>
    private static string GetMessage(OnlineTranslationRecoveryAction action) =>
        action switch
        {
            OnlineTranslationRecoveryAction.UserAccountAction =>
                "模型服务账户余额不足、已欠费或达到消费上限。请前往服务商控制台处理后重试。",
            OnlineTranslationRecoveryAction.UserCredentialAction =>
                "模型密钥无效，或当前账户无此模型权限。请检查设置后重试。",
            OnlineTranslationRecoveryAction.PersistentFailure or OnlineTranslationRecoveryAction.UnknownProviderRejection =>
                "在线翻译多次失败或请求持续被服务商拒绝。请检查密钥、账户额度和服务商状态，或改用本地翻译引擎。",
            _ => "在线翻译暂时不可用。"
        };

    /// <summary>
    /// Notices exist only for the two non-blocking suppressing actions; blocking actions rely on
    /// the prompt instead.
    /// </summary>
    private static string? GetNotice(OnlineTranslationRecoveryAction action) =>
        action switch
        {
            OnlineTranslationRecoveryAction.RetryTransient => "在线翻译服务暂时不可用，部分内容已显示原文。系统会在冷却后重试。",
            OnlineTranslationRecoveryAction.CheckNetwork => "网络连接异常，部分内容已显示原文。请检查网络、代理或全局模式；系统会在冷却后重试。",
            _ => null
        };
}
