/*
 * Network governance of the LLM translator. Each logical request (one TranslateWithOutcomeAsync
 * call) runs in a LogicalRequestScope: every network attempt gets its own timeout, transient
 * failures (timeouts, transport errors, HTTP 408/429/5xx) are retried after the configured delays
 * within the request's attempt budget, and a circuit per provider endpoint opens after repeated
 * transient failures and refuses attempts until its cool-down has passed. The request ends with one
 * OnlineTranslationTerminalResult in the error vocabulary the host's failure policy acts on, which
 * is also written to the terminal log.
 */
using System.ClientModel;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using TransLens.Modules;

namespace TransLens.Plugin.LLMPlugin;

internal sealed class LLMNetworkGovernance(
    LLMNetworkGovernanceOptions options,
    TimeProvider timeProvider,
    ILLMNetworkDelay delay,
    LLMTerminalLogWriter terminalWriter)
{
    private readonly LLMNetworkGovernanceOptions options = options;
    private readonly TimeProvider timeProvider = timeProvider;
    private readonly ILLMNetworkDelay delay = delay;
    private readonly Dictionary<string, CircuitState> circuits = new(StringComparer.Ordinal);
    private static long requestSequence;

    /// <summary>
    /// Runs one logical request. Its value comes back with a Success or PartialTranslation result;
    /// any failure is thrown as an OnlineTranslationTerminalException that holds the original error.
    /// </summary>
    public async Task<LLMLogicalRequestOutcome<T>> ExecuteLogicalWithOutcomeAsync<T>(
        string engine,
        string circuitKey,
        int batchCount,
        Func<LogicalRequestScope, CancellationToken, Task<T>> run,
        CancellationToken cancellationToken)
    {
        var scope = new LogicalRequestScope(this, circuitKey, batchCount);
        var started = timeProvider.GetTimestamp();
        T value;
        try
        {
            value = await run(scope, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            var failure = scope.CreateResult(engine, error, timeProvider.GetElapsedTime(started));
            // A cancelled request is logged by the translator when it rethrows it.
            if (failure.ErrorClass != OnlineTranslationErrorClass.Cancelled)
                await WriteTerminalAsync(failure).ConfigureAwait(false);
            throw new OnlineTranslationTerminalException(failure, error);
        }

        var result = scope.CreateResult(engine, null, timeProvider.GetElapsedTime(started));
        await WriteTerminalAsync(result).ConfigureAwait(false);
        return new LLMLogicalRequestOutcome<T>(value, result);
    }

    /// <summary>Writes a terminal result to the network log.</summary>
    public ValueTask WriteTerminalAsync(OnlineTranslationTerminalResult result) => terminalWriter.WriteAsync(result);

    /// <summary>Throws while the circuit of the key is open.</summary>
    private void EnsureCircuitClosed(string circuitKey)
    {
        lock (circuits)
        {
            if (circuits.TryGetValue(circuitKey, out var state) && state.OpenUntil is { } openUntil &&
                timeProvider.GetUtcNow() < openUntil)
                throw new CircuitOpenException(openUntil);
        }
    }

    /// <summary>Counts a transient failure; enough of them inside the window open the circuit.</summary>
    private void RecordTransientFailure(string circuitKey)
    {
        var now = timeProvider.GetUtcNow();
        lock (circuits)
        {
            if (!circuits.TryGetValue(circuitKey, out var state))
                circuits[circuitKey] = state = new CircuitState();
            state.Failures.Enqueue(now);
            while (state.Failures.Peek() < now - options.CircuitFailureWindow)
                state.Failures.Dequeue();
            // A circuit that was open before reopens on the first failure after its cool-down.
            if (state.OpenUntil is not null || state.Failures.Count >= options.CircuitFailureThreshold)
            {
                state.OpenUntil = now + options.CircuitCooldown;
                state.Failures.Clear();
            }
        }
    }

    /// <summary>A successful attempt closes the circuit and forgets earlier failures.</summary>
    private void RecordSuccess(string circuitKey)
    {
        lock (circuits)
            circuits.Remove(circuitKey);
    }

    private static bool IsTransient(Exception error, int? status) =>
        status is 408 or 429 or >= 500 ||
        (status is null && error is TimeoutException or HttpRequestException or IOException or SocketException or ClientResultException);

    /// <summary>The HTTP status of a provider reply, if the error carries one.</summary>
    private static int? GetStatus(Exception error) => error switch
    {
        ClientResultException { Status: > 0 } result => result.Status,
        LLMProviderException provider => (int)provider.StatusCode,
        HttpRequestException { StatusCode: { } code } => (int)code,
        _ => null,
    };

    private static (string? Body, TimeSpan? RetryAfter) GetReply(Exception error)
    {
        if (error is LLMProviderException provider)
            return (provider.ResponseBody, provider.RetryAfter);
        if (error is not ClientResultException result || result.GetRawResponse() is not { } response)
            return (null, null);
        TimeSpan? retryAfter = response.Headers.TryGetValue("Retry-After", out var value) &&
            int.TryParse(value, out var seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds)
            : null;
        return (response.Content?.ToString(), retryAfter);
    }

    /// <summary>Reads error.code and error.type of an OpenAI-style error body.</summary>
    private static (string? Code, string? Type) ReadProviderError(string? body)
    {
        try
        {
            using var document = JsonDocument.Parse(body ?? string.Empty);
            if (!document.RootElement.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object)
                return (null, null);
            return (Read(error, "code"), Read(error, "type"));
        }
        catch (JsonException)
        {
            return (null, null);
        }

        static string? Read(JsonElement error, string name) =>
            error.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
                ? value.ToString()
                : null;
    }

    /// <summary>Maps a failure to the terminal and error class the host acts on.</summary>
    private static (OnlineTranslationTerminal, OnlineTranslationErrorClass) Classify(Exception error, int? status) => error switch
    {
        CircuitOpenException => (OnlineTranslationTerminal.Circuit, OnlineTranslationErrorClass.ServerUnavailable),
        OperationCanceledException => (OnlineTranslationTerminal.RetryableFailure, OnlineTranslationErrorClass.Cancelled),
        _ when status is 401 or 403 => (OnlineTranslationTerminal.ProviderFailure, OnlineTranslationErrorClass.AuthenticationFailed),
        _ when status is 429 => (OnlineTranslationTerminal.RetryableFailure, OnlineTranslationErrorClass.RateLimited),
        _ when status is 408 or >= 500 => (OnlineTranslationTerminal.RetryableFailure, OnlineTranslationErrorClass.ProviderRejected),
        _ when status is not null => (OnlineTranslationTerminal.ProviderFailure, OnlineTranslationErrorClass.ProviderRejected),
        TimeoutException => (OnlineTranslationTerminal.RetryableFailure, OnlineTranslationErrorClass.Timeout),
        JsonException => (OnlineTranslationTerminal.ProviderFailure, OnlineTranslationErrorClass.Protocol),
        InvalidDataException => (OnlineTranslationTerminal.ProviderFailure, OnlineTranslationErrorClass.InvalidResponse),
        _ when IsTransient(error, status) => (OnlineTranslationTerminal.RetryableFailure, OnlineTranslationErrorClass.NetworkFailure),
        _ => (OnlineTranslationTerminal.ProviderFailure, OnlineTranslationErrorClass.Unknown),
    };

    /// <summary>The plug-in's sub-batch classes in the host's vocabulary.</summary>
    private static OnlineTranslationErrorClass ToHostClass(OnlineTranslationErrorClass errorClass) => errorClass switch
    {
        OnlineTranslationErrorClass.ContractViolation => OnlineTranslationErrorClass.Protocol,
        OnlineTranslationErrorClass.QualityRejected => OnlineTranslationErrorClass.InvalidResponse,
        _ => errorClass,
    };

    private sealed class CircuitState
    {
        public Queue<DateTimeOffset> Failures { get; } = new();
        public DateTimeOffset? OpenUntil { get; set; }
    }

    private sealed class CircuitOpenException(DateTimeOffset openUntil)
        : Exception("The provider circuit is open after repeated network failures.")
    {
        public DateTimeOffset OpenUntil { get; } = openUntil;
    }

    /// <summary>
    /// The attempts of one logical request. Each sub-batch has one reserved first attempt; retries
    /// and compensation rounds share a budget of one attempt per sub-batch plus the retry delays.
    /// </summary>
    internal sealed class LogicalRequestScope(LLMNetworkGovernance governance, string circuitKey, int batchCount)
    {
        private readonly object sync = new();
        private readonly int batchCount = batchCount;
        private readonly Dictionary<int, OnlineTranslationErrorClass> failedSubBatches = [];
        private int reservedAttempts = batchCount;
        private int sharedAttempts = batchCount + governance.options.RetryDelays.Count;
        private int attempts;
        private Exception? lastFailure;

        /// <summary>
        /// Runs one provider call with the per-attempt timeout, retrying transient failures. Throws
        /// LLMAttemptBudgetExhaustedException when no attempt is left to start the call, and the last
        /// failure when none is left for a retry or the retry delays are used up.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(
            Func<CancellationToken, Task<T>> attempt,
            CancellationToken cancellationToken,
            bool useReservedFirstAttempt)
        {
            ExceptionDispatchInfo? previous = null;
            for (var retry = 0; ; retry++)
            {
                governance.EnsureCircuitClosed(circuitKey);
                if (!TryTakeAttempt(useReservedFirstAttempt && retry == 0))
                {
                    previous?.Throw();
                    throw new LLMAttemptBudgetExhaustedException();
                }

                using var timeout = new CancellationTokenSource(governance.options.RequestTimeout, governance.timeProvider);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
                try
                {
                    var value = await attempt(linked.Token).ConfigureAwait(false);
                    governance.RecordSuccess(circuitKey);
                    return value;
                }
                catch (Exception error) when (!cancellationToken.IsCancellationRequested)
                {
                    var failure = timeout.IsCancellationRequested && error is OperationCanceledException
                        ? new TimeoutException($"The provider did not answer within {governance.options.RequestTimeout.TotalMilliseconds} ms.", error)
                        : error;
                    lock (sync) lastFailure = failure;
                    if (!IsTransient(failure, GetStatus(failure)))
                        throw;
                    governance.RecordTransientFailure(circuitKey);
                    previous = ExceptionDispatchInfo.Capture(failure);
                    if (retry >= governance.options.RetryDelays.Count)
                        previous.Throw();
                }

                await governance.delay.DelayAsync(governance.options.RetryDelays[retry], cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Marks a sub-batch whose slots stay empty.</summary>
        public void RecordSubBatchFailure(int batchIndex, OnlineTranslationErrorClass errorClass)
        {
            lock (sync)
                failedSubBatches[batchIndex] = errorClass;
        }

        /// <summary>
        /// Records a sub-batch that used up its retries on HTTP 5xx replies; false for any other
        /// failure, which then ends the whole request.
        /// </summary>
        public bool TryRecordRetryableServerSubBatchFailure(int batchIndex, Exception error)
        {
            if (GetStatus(error) is not >= 500)
                return false;
            RecordSubBatchFailure(batchIndex, OnlineTranslationErrorClass.ProviderRejected);
            return true;
        }

        /// <summary>A server failure outranks a broken reply, which outranks a rejected translation.</summary>
        private OnlineTranslationErrorClass WorstSubBatchClass() =>
            failedSubBatches.ContainsValue(OnlineTranslationErrorClass.ProviderRejected) ? OnlineTranslationErrorClass.ProviderRejected
            : failedSubBatches.ContainsValue(OnlineTranslationErrorClass.ContractViolation) ? OnlineTranslationErrorClass.ContractViolation
            : failedSubBatches.Values.First();

        private bool TryTakeAttempt(bool reserved)
        {
            lock (sync)
            {
                if (reserved && reservedAttempts > 0)
                    reservedAttempts--;
                else if (sharedAttempts > 0)
                    sharedAttempts--;
                else
                    return false;
                attempts++;
                return true;
            }
        }

        internal OnlineTranslationTerminalResult CreateResult(string engine, Exception? error, TimeSpan elapsed)
        {
            lock (sync)
            {
                var cause = error ?? (failedSubBatches.Count > 0 ? lastFailure : null);
                var status = cause is null ? null : GetStatus(cause);
                var (body, retryAfter) = cause is null ? (null, null) : GetReply(cause);
                var (code, type) = ReadProviderError(body);
                var (terminal, errorClass) = error is null
                    ? failedSubBatches.Count == 0
                        ? (OnlineTranslationTerminal.Success, OnlineTranslationErrorClass.Unknown)
                        : (OnlineTranslationTerminal.PartialTranslation, ToHostClass(WorstSubBatchClass()))
                    : Classify(error, status);
                var now = governance.timeProvider.GetUtcNow();
                return new OnlineTranslationTerminalResult(
                    $"llm-{Interlocked.Increment(ref requestSequence):x8}",
                    terminal,
                    attempts,
                    (long)elapsed.TotalMilliseconds,
                    errorClass,
                    engine)
                {
                    StatusCode = status,
                    RetryDisposition = terminal == OnlineTranslationTerminal.RetryableFailure && errorClass != OnlineTranslationErrorClass.Cancelled
                        ? OnlineTranslationRetryDisposition.DownstreamSafe
                        : OnlineTranslationRetryDisposition.None,
                    ProviderFamily = circuitKey.Split('|')[0],
                    ProviderErrorCode = code,
                    ProviderErrorType = type,
                    RetryAtUtc = error is CircuitOpenException open ? open.OpenUntil : now + retryAfter,
                    SubBatchTotal = failedSubBatches.Count > 0 ? batchCount : 0,
                    SubBatchFailed = failedSubBatches.Count,
                };
            }
        }
    }
}
