/*
 * Online translation failures as a translation window chains them: the failure policy classifies
 * the terminal result, the recovery coordinator plans the retry, and the UI state decides what is
 * shown, whether the user is alerted and whether more work is queued.
 */
using TransLens.Modules;
using TransLens.Modules.Main;
using static TransLens.Modules.OnlineTranslationErrorClass;
using Action = TransLens.Modules.Main.OnlineTranslationRecoveryAction;
using Terminal = TransLens.Modules.OnlineTranslationTerminal;

namespace TransLens.Tests.Main;

/// <summary>
/// Each test gets a new clock, coordinator and UI state, but within a test both the coordinator and
/// the UI state carry over from one failure to the next, so the order of calls inside a test
/// matters.
/// </summary>
public class OnlineTranslationFailureTests
{
    /// <summary>
    /// Every result built by Result uses this engine id, and ClearRecoveryState is called with it;
    /// the legacy check refuses an engine id such as "llmtranslator:x".
    /// </summary>
    private const string Engine = "LLMTranslator:test";

    /// <summary>
    /// Only GetUtcNow is overridden, and setting Now lets a test jump straight to a plan's
    /// RetryAtUtc without waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly Clock clock = new();
    private readonly OnlineTranslationRecoveryCoordinator coordinator;
    private readonly OnlineTranslationUiState ui = new();

    public OnlineTranslationFailureTests() => coordinator = new(clock);

    /// <summary>
    /// Results are records, so tests vary single fields through with-expressions; the default
    /// terminal is ProviderFailure.
    /// </summary>
    private static OnlineTranslationTerminalResult Result(
        string id, OnlineTranslationErrorClass error, Terminal terminal = Terminal.ProviderFailure) =>
        new(id, terminal, 1, 10, error, Engine);

    /// <summary>The view model's chain for one failed batch: plan the recovery, then decide the UI.</summary>
    private (OnlineTranslationRecoveryPlan Plan, OnlineTranslationUiDecision Ui) Fail(
        OnlineTranslationTerminalResult terminal, string key = "k1", string current = "")
    {
        // The request id is passed as the second argument; recording the same id again returns the
        // same plan instead of counting another attempt.
        var plan = coordinator.RecordFailure(terminal, terminal.RequestId);
        // The current text is the translation already shown; when it is empty the decision falls
        // back to showing the source text.
        return (plan, ui.CompleteFailure(key, "原文", current, terminal, plan));
    }

    [Fact]
    public void AuthenticationFailure_AlertsOnceAndPausesTheQueueUntilRetry()
    {
        var (plan, d) = Fail(Result("r1", AuthenticationFailed));

        // An authentication failure is not retried; it asks the user to act and stops the busy
        // state.
        Assert.False(plan.ShouldRetry);
        Assert.Equal(Action.UserCredentialAction, d.RecoveryAction);
        Assert.True(d.StopBusy);
        Assert.Equal("原文", d.DisplayText);
        Assert.True(d.ShowMessage);
        Assert.Contains("密钥", d.Message);
        Assert.Equal(("重试", "去设置", "稍后处理"), (d.PrimaryButtonText, d.SecondaryButtonText, d.CloseButtonText));
        // The queue is paused for every key, not only the one that failed.
        Assert.False(ui.ShouldQueue("another"));

        // A second authentication failure on another key raises no second alert for the same
        // blocking action.
        Assert.False(Fail(Result("r2", AuthenticationFailed), "k2").Ui.ShowMessage);

        // PrepareRetry lifts the pause, so both failed keys can be queued again.
        ui.PrepareRetry();
        Assert.True(ui.ShouldQueueAll(["k1", "k2"]));
    }

    [Fact]
    public void RetryableFailure_ShowsNoticeAndRetriesOnceAfterTheBackoff()
    {
        // A retryable rate limit keeps the earlier translation on screen and shows a notice
        // instead of an alert.
        var (plan, d) = Fail(Result("r1", RateLimited, Terminal.RetryableFailure), current: "旧译文");

        Assert.Equal(Action.RetryTransient, d.RecoveryAction);
        Assert.False(d.ShowMessage);
        Assert.Equal("旧译文", d.DisplayText);
        Assert.Contains("冷却后重试", d.Notice);
        Assert.False(ui.ShouldQueue("k2"));

        Assert.True(plan.ShouldRetry);
        // The first transient backoff is 15 s.
        Assert.Equal(clock.Now.AddSeconds(15), plan.RetryAtUtc);
        // A retry can be claimed only once its time has come, and only once: the claim fails
        // before RetryAtUtc, succeeds at it and fails again straight after.
        Assert.False(coordinator.TryClaimRetry(plan));
        clock.Now = plan.RetryAtUtc!.Value;
        Assert.True(coordinator.TryClaimRetry(plan));
        Assert.False(coordinator.TryClaimRetry(plan));
        ui.PrepareRetry();
        Assert.True(ui.ShouldQueue("k1"));
    }

    [Fact]
    public void RepeatedFailures_BackOffLongerThenEscalateToAnAlert()
    {
        var first = Fail(Result("r1", NetworkFailure)).Plan;
        Assert.Equal(Action.CheckNetwork, first.Action);
        // Repeating request r1 yields the identical plan, so it does not count as a second
        // attempt.
        Assert.Equal(first, Fail(Result("r1", NetworkFailure)).Plan);

        var second = Fail(Result("r2", NetworkFailure)).Plan;
        Assert.Equal(2, second.RetryAttempt);
        // The second attempt waits 30 s, against 15 s for the first.
        Assert.Equal(clock.Now.AddSeconds(30), second.RetryAtUtc);
        clock.Now = second.RetryAtUtc!.Value;
        // Once a newer plan exists, the stale first plan can no longer be claimed.
        Assert.False(coordinator.TryClaimRetry(first));

        var serviceAsks = clock.Now.AddSeconds(90);
        // A retry time given by the service (here 90 s ahead) overrides the computed backoff.
        var third = Fail(Result("r3", NetworkFailure) with { RetryAtUtc = serviceAsks }).Plan;
        Assert.Equal(3, third.RetryAttempt);
        Assert.Equal(serviceAsks, third.RetryAtUtc);

        var (fourth, d) = Fail(Result("r4", NetworkFailure));
        // The fourth failure in a row stops retrying and escalates to an alert.
        Assert.True(fourth.ShouldEscalate);
        Assert.False(fourth.ShouldRetry);
        Assert.Equal(Action.PersistentFailure, d.RecoveryAction);
        Assert.True(d.ShowMessage);
        Assert.Contains("多次失败", d.Message);
    }

    [Fact]
    public void CircuitFailure_WaitsAtLeastAMinuteAndKeepsAPendingRetry()
    {
        var plan = Fail(Result("c1", ServerUnavailable, Terminal.Circuit)).Plan;
        Assert.Equal(1, plan.RetryAttempt);
        // A circuit failure waits 60 s even on its first attempt.
        Assert.Equal(clock.Now.AddSeconds(60), plan.RetryAtUtc);

        clock.Now = clock.Now.AddSeconds(30);
        // Another circuit failure 30 s later, while a retry is still pending, returns that same
        // plan and adds no attempt.
        Assert.Equal(plan, Fail(Result("c2", ServerUnavailable, Terminal.Circuit)).Plan);

        clock.Now = plan.RetryAtUtc!.Value;
        // After the pending retry is claimed, the next circuit failure counts as attempt 2 and
        // takes the service's retry time.
        Assert.True(coordinator.TryClaimRetry(plan));
        var serviceAsks = clock.Now.AddSeconds(90);
        var next = Fail(Result("c3", ServerUnavailable, Terminal.Circuit) with { RetryAtUtc = serviceAsks }).Plan;
        Assert.Equal(2, next.RetryAttempt);
        Assert.Equal(serviceAsks, next.RetryAtUtc);
    }

    [Fact]
    public void BackoffState_SurvivesContentFallbackButNotOtherFailuresOrAnEngineReset()
    {
        Fail(Result("r1", RateLimited));
        // A content fallback leaves the backoff count untouched, so the next rate limit is attempt
        // 2.
        var fallback = Fail(Result("r2", InvalidResponse));
        Assert.Equal(Action.ContentFallback, fallback.Plan.Action);
        Assert.False(fallback.Ui.ShowMessage);
        Assert.Equal(2, Fail(Result("r3", RateLimited)).Plan.RetryAttempt);

        // An authentication failure resets the count, and so does ClearRecoveryState; another
        // engine keeps its own count, starting at 1.
        Fail(Result("r4", AuthenticationFailed));
        Assert.Equal(1, Fail(Result("r5", RateLimited)).Plan.RetryAttempt);

        coordinator.ClearRecoveryState(Engine);
        Assert.Equal(1, Fail(Result("r6", RateLimited)).Plan.RetryAttempt);
        Assert.Equal(1, coordinator.RecordFailure(Result("r7", RateLimited) with { Engine = "Other" }, "r7").RetryAttempt);
    }

    [Fact]
    public void UiState_ShowsTheTranslationOnSuccessAndAlertsEachBlockingActionOnce()
    {
        // A Success result passed without a plan shows the given translation, raises no alert and
        // lets the key queue.
        var success = ui.CompleteFailure("k1", "原文", "译文", Result("s", Unknown, Terminal.Success));
        Assert.Equal(("译文", false), (success.DisplayText, success.ShowMessage));
        Assert.True(ui.ShouldQueue("k1"));

        Assert.True(Fail(Result("r1", AuthenticationFailed)).Ui.ShowMessage);
        // A quota error type turns a rate limit into an account action, which is a different
        // blocking action from authentication and so raises its own alert.
        var account = Fail(Result("r2", RateLimited) with { ProviderErrorType = "insufficient_quota" }).Ui;
        Assert.Equal((Action.UserAccountAction, true), (account.RecoveryAction, account.ShowMessage));
        Assert.Contains("余额", account.Message);
    }

    [Fact]
    public void FailurePolicy_ClassifiesTerminalResults()
    {
        static Action Decide(OnlineTranslationTerminalResult t) => OnlineTranslationFailurePolicy.DecideRecovery(t);

        // Success maps to None whatever the error class.
        Assert.Equal(Action.None, Decide(Result("a", RateLimited, Terminal.Success)));
        Assert.Equal(Action.UserAccountAction, Decide(Result("a", RateLimited) with { ProviderErrorCode = "INSUFFICIENT_QUOTA" }));
        // A 402 counts as an account problem for the deepseek family; for Doubao the status alone
        // stays an unknown rejection until a QuotaExceeded code is present.
        Assert.Equal(Action.UserAccountAction, Decide(Result("a", ProviderRejected) with { ProviderFamily = "deepseek", StatusCode = 402 }));
        Assert.Equal(Action.UnknownProviderRejection, Decide(Result("a", ProviderRejected) with { ProviderFamily = "Doubao", StatusCode = 402 }));
        Assert.Equal(Action.UserAccountAction, Decide(Result("a", ProviderRejected) with { ProviderFamily = "Doubao", ProviderErrorCode = "QuotaExceeded" }));
        // A rejection carrying 503 is treated as transient.
        Assert.Equal(Action.RetryTransient, Decide(Result("a", ProviderRejected) with { StatusCode = 503 }));
        // A retryable rejection is retried only when its disposition is DownstreamSafe; without
        // it, it stays an unknown rejection.
        Assert.Equal(Action.RetryTransient, Decide(Result("a", ProviderRejected, Terminal.RetryableFailure) with { RetryDisposition = OnlineTranslationRetryDisposition.DownstreamSafe }));
        Assert.Equal(Action.UnknownProviderRejection, Decide(Result("a", ProviderRejected, Terminal.RetryableFailure)));
        Assert.Equal(Action.RetryTransient, Decide(Result("a", Cancelled)));
        Assert.Equal(Action.ContentFallback, Decide(Result("a", Protocol)));
    }

    [Fact]
    public void FailurePolicy_DecidesLegacyExceptionFallbacks()
    {
        // Attach puts the terminal result onto the exception; exceptions without it are judged by
        // their type alone.
        Exception With(OnlineTranslationTerminalResult t) => OnlineTranslationTerminalMetadata.Attach(new HttpRequestException(), t);
        var malformed = With(Result("a", InvalidResponse));
        var auth = With(Result("a", AuthenticationFailed));
        var rejected503 = With(Result("a", ProviderRejected) with { StatusCode = 503 });

        // A plain HttpRequestException is recoverable for this engine with the last argument
        // either false or true; another engine id or another exception type is not.
        Assert.True(OnlineTranslationFailurePolicy.CanRecoverLegacyProviderFailure(new HttpRequestException(), Engine, false));
        Assert.False(OnlineTranslationFailurePolicy.CanRecoverLegacyProviderFailure(new HttpRequestException(), "llmtranslator:x", false));
        Assert.False(OnlineTranslationFailurePolicy.CanRecoverLegacyProviderFailure(new InvalidOperationException(), Engine, false));
        Assert.True(OnlineTranslationFailurePolicy.CanRecoverLegacyProviderFailure(new HttpRequestException(), Engine, true));
        // With the last argument true, attached authentication metadata blocks recovery, while a
        // 503 rejection still allows it.
        Assert.False(OnlineTranslationFailurePolicy.CanRecoverLegacyProviderFailure(auth, Engine, true));
        Assert.True(OnlineTranslationFailurePolicy.CanRecoverLegacyProviderFailure(rejected503, Engine, true));

        // Cancellation never falls back to reflow; an authentication failure may fall back only
        // when the last argument is false.
        Assert.False(OnlineTranslationFailurePolicy.CanFallbackLegacyReflow(new OperationCanceledException(), false));
        Assert.True(OnlineTranslationFailurePolicy.CanFallbackLegacyReflow(auth, false));
        Assert.False(OnlineTranslationFailurePolicy.CanFallbackLegacyReflow(auth, true));
        // The unified-frame fallback accepts an exception with no metadata and a malformed
        // response, but not an authentication failure.
        Assert.True(OnlineTranslationFailurePolicy.CanFallbackUnifiedFrame(new InvalidOperationException()));
        Assert.True(OnlineTranslationFailurePolicy.CanFallbackUnifiedFrame(malformed));
        Assert.False(OnlineTranslationFailurePolicy.CanFallbackUnifiedFrame(auth));

        // A cooldown starts only for a non-retryable invalid response; a retryable one or an
        // exception with no metadata starts none.
        Assert.True(OnlineTranslationFailurePolicy.ShouldStartLegacyRetryCooldown(malformed));
        Assert.False(OnlineTranslationFailurePolicy.ShouldStartLegacyRetryCooldown(With(Result("a", InvalidResponse, Terminal.RetryableFailure))));
        Assert.False(OnlineTranslationFailurePolicy.ShouldStartLegacyRetryCooldown(new InvalidDataException()));
    }
}
