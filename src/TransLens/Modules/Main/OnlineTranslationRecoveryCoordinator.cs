/*
 * Tracks retry and escalation for failing online translation engines, with one state per trimmed
 * engine name, guarded by one lock. RecordFailure gets an action from the failure policy. Only
 * retry-transient and check-network actions get a stored, versioned plan with an attempt count and
 * a due time; other actions get an unversioned plan. A caller passes a plan to TryClaimRetry,
 * which succeeds once the plan is due and still current. After three attempts, a plan escalates
 * instead of retrying.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TransLens.Modules.Main;

/// <summary>
/// TryClaimRetry matches on Version. Stored plans get 1 or more, and plans never stored carry 0.
/// </summary>
internal readonly record struct OnlineTranslationRecoveryPlan(
    OnlineTranslationRecoveryAction Action,
    bool ShouldRetry,
    bool ShouldEscalate,
    int RetryAttempt,
    DateTimeOffset? RetryAtUtc,
    long Version);

internal sealed class OnlineTranslationRecoveryCoordinator
{
    /// <summary>
    /// Each entry is the delay for one attempt, indexed by attempt minus one. The length, 3, is
    /// also the last attempt before escalation.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60)
    ];

    private readonly TimeProvider timeProvider;
    private readonly object syncRoot = new();
    /// <summary>
    /// Keyed by the normalized engine name, so each engine has one state, however many occurrences
    /// fail.
    /// </summary>
    private readonly Dictionary<string, RecoveryState> states = new(StringComparer.Ordinal);
    /// <summary>
    /// A missing entry reads as the default: null occurrence, attempt 0, no retry, not escalated,
    /// not claimed.
    /// </summary>
    private readonly record struct RecoveryState(
        string Engine,
        string LastOccurrenceId,
        OnlineTranslationRecoveryPlan Plan,
        bool RetryClaimed,
        bool CircuitObservedForOccurrence);

    /// <summary>
    /// Pre-incremented from 0, so the first version is 1. The counter is shared by all engines.
    /// </summary>
    private long nextVersion;

    public OnlineTranslationRecoveryCoordinator(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        this.timeProvider = timeProvider;
    }

    public OnlineTranslationRecoveryPlan RecordFailure(
        OnlineTranslationTerminalResult terminal,
        string occurrenceId)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentException.ThrowIfNullOrWhiteSpace(occurrenceId);

        var action = OnlineTranslationFailurePolicy.DecideRecovery(terminal);
        // Every other action returns a plan that neither retries nor escalates.
        if (action is not (OnlineTranslationRecoveryAction.RetryTransient or
            OnlineTranslationRecoveryAction.CheckNetwork))
        {
            // NoRecovery and ContentFallback leave the engine's state in place. Any other
            // non-retry action wipes it, which resets the attempt count.
            if (action is not (OnlineTranslationRecoveryAction.NoRecovery or
                OnlineTranslationRecoveryAction.ContentFallback))
            {
                ClearRecoveryState(terminal.Engine);
            }

            return new OnlineTranslationRecoveryPlan(
                action,
                ShouldRetry: false,
                ShouldEscalate: false,
                RetryAttempt: 0,
                RetryAtUtc: null,
                Version: 0);
        }

        var engine = NormalizeEngine(terminal.Engine);
        var identity = CreateIdentity(terminal);
        lock (syncRoot)
        {
            states.TryGetValue(identity, out var state);

            if (terminal.Terminal == OnlineTranslationTerminal.Circuit)
            {
                // An escalated engine stays escalated until its state is cleared. A repeated
                // circuit report of the same occurrence gets the stored plan back.
                if (state.Plan.ShouldEscalate ||
                    (state.CircuitObservedForOccurrence &&
                     string.Equals(state.LastOccurrenceId, occurrenceId, StringComparison.Ordinal)))
                {
                    return state.Plan;
                }

                var now = timeProvider.GetUtcNow().ToUniversalTime();
                // A new circuit occurrence reuses the stored plan while that plan is pending,
                // unclaimed and not yet due. Repeated reports therefore neither push back the due
                // time nor use up attempts.
                if (state.CircuitObservedForOccurrence &&
                    state.Plan.ShouldRetry &&
                    !state.RetryClaimed &&
                    state.Plan.RetryAtUtc is { } currentRetryAt &&
                    now < currentRetryAt.ToUniversalTime())
                {
                    return state.Plan;
                }

                // Circuit retries wait a flat 60 seconds, or longer if the service asks. Example:
                // a service time 90 seconds away beats the 60 seconds, so the plan waits 90.
                var retryAt = now.Add(TimeSpan.FromSeconds(60));
                if (terminal.RetryAtUtc is { } serviceRetryAt &&
                    serviceRetryAt.ToUniversalTime() > retryAt)
                {
                    retryAt = serviceRetryAt.ToUniversalTime();
                }

                // The count advances only after the previous retry was claimed; a fresh state
                // starts at 1. Example: after attempt 3 is claimed, the count becomes 4 and the
                // plan escalates.
                var attempt = state.RetryClaimed
                    ? state.Plan.RetryAttempt + 1
                    : Math.Max(1, state.Plan.RetryAttempt);
                // A new version makes earlier plans for this engine unclaimable.
                var version = NextVersion();
                if (attempt > RetryDelays.Length)
                {
                    var escalatedPlan = new OnlineTranslationRecoveryPlan(
                        action,
                        ShouldRetry: false,
                        ShouldEscalate: true,
                        RetryAttempt: RetryDelays.Length,
                        RetryAtUtc: null,
                        Version: version);
                    states[identity] = new RecoveryState(
                        engine,
                        occurrenceId,
                        escalatedPlan,
                        RetryClaimed: false,
                        CircuitObservedForOccurrence: true);
                    return escalatedPlan;
                }

                var circuitRetryPlan = new OnlineTranslationRecoveryPlan(
                    action,
                    ShouldRetry: true,
                    ShouldEscalate: false,
                    RetryAttempt: attempt,
                    RetryAtUtc: retryAt,
                    Version: version);
                states[identity] = new RecoveryState(
                    engine,
                    occurrenceId,
                    circuitRetryPlan,
                    RetryClaimed: false,
                    CircuitObservedForOccurrence: true);
                return circuitRetryPlan;
            }

            // Non-circuit reports of the same occurrence get the stored plan back. A default state
            // never matches, because occurrenceId is non-blank.
            if (string.Equals(state.LastOccurrenceId, occurrenceId, StringComparison.Ordinal))
            {
                return state.Plan;
            }

            // Non-circuit failures advance the count whether or not the previous retry was
            // claimed. Example: attempts 1, 2 and 3 wait 15, 30 and 60 seconds; a fourth failure
            // escalates, with RetryAttempt held at 3.
            var attemptNumber = state.Plan.RetryAttempt + 1;
            var plannedVersion = NextVersion();
            if (attemptNumber > RetryDelays.Length)
            {
                var escalatedPlan = new OnlineTranslationRecoveryPlan(
                    action,
                    ShouldRetry: false,
                    ShouldEscalate: true,
                    RetryAttempt: RetryDelays.Length,
                    RetryAtUtc: null,
                    Version: plannedVersion);
                states[identity] = new RecoveryState(
                    engine,
                    occurrenceId,
                    escalatedPlan,
                    RetryClaimed: false,
                    CircuitObservedForOccurrence: false);
                return escalatedPlan;
            }

            var delay = RetryDelays[attemptNumber - 1];
            var retryAtUtc = timeProvider.GetUtcNow().ToUniversalTime().Add(delay);
            if (terminal.RetryAtUtc is { } terminalRetryAt &&
                terminalRetryAt.ToUniversalTime() > retryAtUtc)
            {
                retryAtUtc = terminalRetryAt.ToUniversalTime();
            }

            var plan = new OnlineTranslationRecoveryPlan(
                action,
                ShouldRetry: true,
                ShouldEscalate: false,
                RetryAttempt: attemptNumber,
                RetryAtUtc: retryAtUtc,
                Version: plannedVersion);
            states[identity] = new RecoveryState(
                engine,
                occurrenceId,
                plan,
                RetryClaimed: false,
                CircuitObservedForOccurrence: false);
            return plan;
        }
    }

    public void ClearRecoveryState(string engine)
    {
        var normalizedEngine = NormalizeEngine(engine);
        lock (syncRoot)
        {
            // Keys are copied first, so removal starts only after the query has finished reading
            // the dictionary.
            foreach (var key in states
                .Where(pair => string.Equals(
                    pair.Value.Engine,
                    normalizedEngine,
                    StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .ToArray())
            {
                states.Remove(key);
            }
        }
    }

    public bool TryClaimRetry(OnlineTranslationRecoveryPlan plan)
    {
        // Plans that don't retry, which includes every unversioned plan, can never be claimed.
        if (!plan.ShouldRetry || plan.RetryAtUtc is not { } dueAt)
        {
            return false;
        }

        lock (syncRoot)
        {
            var now = timeProvider.GetUtcNow().ToUniversalTime();
            string? matchedKey = null;
            var matchedState = default(RecoveryState);
            foreach (var (key, state) in states)
            {
                // A match needs the same version still stored and unclaimed, and the passed plan's
                // due time reached. A plan replaced by a later RecordFailure no longer matches.
                if (state.Plan.Version == plan.Version &&
                    !state.RetryClaimed &&
                    now >= dueAt.ToUniversalTime())
                {
                    matchedKey = key;
                    matchedState = state;
                    break;
                }
            }

            if (matchedKey is not null)
            {
                // Claiming makes a second call with the same plan return false. It also lets the
                // next circuit failure count as a new attempt.
                states[matchedKey] = matchedState with { RetryClaimed = true };
                return true;
            }
        }

        return false;
    }

    private static string CreateIdentity(OnlineTranslationTerminalResult terminal) =>
        NormalizeEngine(terminal.Engine);

    private static string NormalizeEngine(string? engine) =>
        string.IsNullOrWhiteSpace(engine) ? "unknown" : engine.Trim();

    /// <summary>
    /// checked makes an exhausted counter throw OverflowException instead of wrapping around.
    /// </summary>
    private long NextVersion() => checked(++nextVersion);
}
