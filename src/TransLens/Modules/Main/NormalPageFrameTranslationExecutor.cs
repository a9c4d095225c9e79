/*
 * Translates one frame's plan in two stages: multi-unit text groups first, then single display
 * slots (scalars). Both stages share one semaphore that caps how many translator calls run at
 * once. Each unit is taken from a guard-checked existing translation or cache entry where
 * possible, and the rest are sent online. Online results are guarded again, accepted ones are
 * written back to the cache, and the text is composed into display replacements. Failures the
 * policy allows fall back to original text inside the frame, while a false validity callback
 * discards the whole frame as null. Non-success terminal results from every task are gathered in
 * one queue, and the most severe one is attached to the frame result.
 */
using System.Linq;
using System.Collections.Concurrent;
using TransLens.Modules.Reflow;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

internal sealed class NormalPageFrameTranslationExecutor
{
    /// <summary>
    /// Scalar misses are split into chunks of at most this many per translator call; for example,
    /// 14 misses become chunks of 6, 6 and 2, and each chunk takes its own semaphore slot.
    /// </summary>
    private const int ScalarChunkSize = 6;

    private readonly ITranslateModule translator;
    private readonly ICacheModule cache;
    private readonly IReflowTextMeasurer measurer;
    /// <summary>
    /// Null when the source language is auto-detected; it is passed to every guard call as it
    /// stands.
    /// </summary>
    private readonly string? sourceLanguage;
    private readonly string targetLanguage;
    private readonly double userFontScale;
    private readonly int maxConcurrency;
    /// <summary>
    /// Holds a value only when diagnostics are enabled, so each null check elsewhere also works as
    /// the enabled check.
    /// </summary>
    private readonly NormalPageFrameDiagnostics? diagnostics;

    public NormalPageFrameTranslationExecutor(
        ITranslateModule translator,
        ICacheModule cache,
        IReflowTextMeasurer measurer,
        string sourceLanguage,
        string targetLanguage,
        double userFontScale,
        int maxConcurrency,
        bool isSourceAutoDetect = false,
        NormalPageFrameDiagnostics? diagnostics = null)
    {
        this.diagnostics = diagnostics?.IsEnabled == true ? diagnostics : null;
        this.translator = translator ?? throw new ArgumentNullException(nameof(translator));
        this.cache = cache ?? throw new ArgumentNullException(nameof(cache));
        this.measurer = measurer ?? throw new ArgumentNullException(nameof(measurer));
        // The source language must be non-blank even with auto-detect on, although it is then
        // replaced by null below.
        if (string.IsNullOrWhiteSpace(sourceLanguage))
            throw new ArgumentException("源语言不能为空。", nameof(sourceLanguage));
        if (string.IsNullOrWhiteSpace(targetLanguage))
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        if (!double.IsFinite(userFontScale) || userFontScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(userFontScale));
        // Accepts 1 through 32 inclusive; the value sizes the semaphore's initial and maximum
        // count.
        if (maxConcurrency <= 0 || maxConcurrency > 32)
            throw new ArgumentOutOfRangeException(nameof(maxConcurrency));
        this.sourceLanguage = isSourceAutoDetect ? null : sourceLanguage;
        this.targetLanguage = targetLanguage;
        this.userFontScale = userFontScale;
        this.maxConcurrency = maxConcurrency;
    }

    /// <summary>
    /// Returns null when the plan does not own the whole frame, has no work, or turns invalid at
    /// any checkpoint. It also returns null when any group or the scalar stage reports
    /// invalidation, or when the result cannot be created. Policy-allowed translation failures
    /// still produce a result, with original-text fallbacks.
    /// </summary>
    public async Task<NormalPageFrameTranslationResult?> ExecuteAsync(
        NormalPageFrameTranslationPlan plan,
        Func<bool> isPlanValid)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(isPlanValid);
        if (!plan.OwnsWholeFrame || !plan.HasWork)
            return null;
        if (!IsPlanValid(isPlanValid))
            return null;

        // Snapshot of the plan identifiers, passed to every diagnostics call.
        var planContext = FramePlanContext.From(plan);
        // Shared by every group and scalar-chunk task, which can enqueue at the same time.
        var terminalResults = new ConcurrentQueue<OnlineTranslationTerminalResult>();
        // Both stages are awaited in full before this scope ends, because WhenAll completes only
        // after every task has finished. So every Release runs before the semaphore is disposed.
        using var concurrency = new SemaphoreSlim(maxConcurrency, maxConcurrency);
        // All group tasks start at once; each one waits on the semaphore, so no more than
        // maxConcurrency groups are inside ExecuteGroupAsync at a time.
        var groupTasks = plan.Groups.Select(group => ExecuteGroupWithConcurrencyAsync(
            group, concurrency, isPlanValid, planContext, terminalResults)).ToArray();
        var groupResults = await Task.WhenAll(groupTasks).ConfigureAwait(false);
        // Group tasks return null only when the plan became invalid, because failures produce
        // fallback results instead. So a single null discards the frame.
        if (groupResults.Any(result => result is null))
            return null;
        if (!IsPlanValid(isPlanValid))
            return null;

        // Scalars start only after every group has finished, and they reuse the same semaphore.
        var scalarResults = await ExecuteScalarsAsync(
            plan.ScalarRequests, concurrency, isPlanValid, planContext, terminalResults).ConfigureAwait(false);
        if (scalarResults is null || !IsPlanValid(isPlanValid))
            return null;

        // The validity check runs after TryCreate, so a plan invalidated while the result was
        // being built still yields null.
        return NormalPageFrameTranslationResult.TryCreate(
            plan,
            groupResults.ToArray(),
            scalarResults,
            SelectPreferredTerminalResult(terminalResults),
            out var result) && IsPlanValid(isPlanValid)
            ? result
            : null;
    }

    /// <summary>
    /// Validity is checked again after the wait, because waiting for a slot can take as long as
    /// other groups' translator calls.
    /// </summary>
    private async Task<NormalPageGroupTranslationResult?> ExecuteGroupWithConcurrencyAsync(
        NormalPageGroupTranslationPlan group,
        SemaphoreSlim concurrency,
        Func<bool> isPlanValid,
        FramePlanContext planContext,
        ConcurrentQueue<OnlineTranslationTerminalResult> terminalResults)
    {
        await concurrency.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsPlanValid(isPlanValid))
                return null;
            return await ExecuteGroupAsync(group, isPlanValid, planContext, terminalResults).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so that an exception that escapes the group still frees the slot
            // for the other waiters.
            concurrency.Release();
        }
    }

    /// <summary>
    /// Fills one output per unit: from a guarded cache hit, or from one online call for all
    /// remaining units in order. The outputs are joined, guarded as a whole, cached and reflowed
    /// into replacements. A count mismatch, a rejected whole text, a failed reflow or a
    /// policy-allowed exception yields the original-text fallback. Invalidation yields null.
    /// </summary>
    private async Task<NormalPageGroupTranslationResult?> ExecuteGroupAsync(
        NormalPageGroupTranslationPlan group,
        Func<bool> isPlanValid,
        FramePlanContext planContext,
        ConcurrentQueue<OnlineTranslationTerminalResult> terminalResults)
    {
        try
        {
            var outputs = new string[group.Units.Count];
            var missing = new List<int>();
            var accepted = new List<(string CacheKey, string Translation)>();
            // Set when any unit shows its source text because its translation was rejected.
            var hasUnitFallback = false;
            // Set when any accepted unit differs from its source after normalization; together
            // with hasUnitFallback it sets the result's final flag.
            var hasTranslatedUnit = false;
            for (var index = 0; index < group.Units.Count; index++)
            {
                // CacheKeys runs parallel to Units by index.
                var cachedKey = group.CacheKeys[index];
                if (!cache.Contains(cachedKey))
                {
                    missing.Add(index);
                    continue;
                }

                var cachedTranslation = cache.Get(cachedKey);
                // Cached text is guarded again before use; a rejected entry is treated as a miss,
                // so that unit is requested online.
                var cachedGuarded = TranslationOutputGuard.Guard(
                    group.Units[index],
                    cachedTranslation,
                    TranslationScenario.NormalPage,
                    sourceLanguage,
                    targetLanguage);
                // The applied value logged is empty when the guard rejected the cached text.
                LogApply(planContext, GroupRequestGroupHash(group), regionHash: "-", itemIndex: index,
                         group.Units[index], cachedTranslation,
                         cachedGuarded.CanCache ? cachedGuarded.Text! : string.Empty,
                         NormalPageTranslationOrigin.CacheExact, cachedGuarded);
                if (!cachedGuarded.CanCache)
                {
                    missing.Add(index);
                    continue;
                }
                outputs[index] = cachedGuarded.Text!;
                hasTranslatedUnit |= IsTranslatedUnit(group.Units[index], cachedGuarded.Text!);
            }

            if (missing.Count > 0)
            {
                // Requests keep the order of missing, so translated[i] belongs to unit missing[i].
                // Each request carries the group's shared context.
                var requests = missing
                    .Select(index => new TextInfo(group.Units[index])
                    {
                        Context = group.Context
                    })
                    .ToArray();
                if (!IsPlanValid(isPlanValid))
                    return null;
                var outcome = await OnlineTranslationInvoker.TranslateAsync(translator, requests)
                    .ConfigureAwait(false);
                // From a completed call, only a PartialTranslation terminal is kept for the frame.
                RecordPartialTerminal(outcome.TerminalResult, terminalResults);
                var translated = outcome.Translations;
                if (diagnostics is not null)
                    LogTranslatorReturn(planContext, GroupRequestGroupHash(group),
                        sources: missing.Select(idx => group.Units[idx]).ToArray(),
                        regionHashes: null, translated);
                if (!IsPlanValid(isPlanValid))
                    return null;
                // On a count mismatch the whole group shows original text. Nothing is cached,
                // because accepted is still empty at this point.
                if (translated.Length != requests.Length)
                    return CreateGroupFallback(group);

                accepted.EnsureCapacity(translated.Length);
                for (var index = 0; index < translated.Length; index++)
                {
                    var unitIndex = missing[index];
                    var translatedGuarded = TranslationOutputGuard.Guard(
                        group.Units[unitIndex],
                        translated[index],
                        TranslationScenario.NormalPage,
                        sourceLanguage,
                        targetLanguage);
                    // A rejected unit shows its source text and is not cached; the group continues
                    // as a unit fallback.
                    if (!translatedGuarded.CanCache)
                    {
                        outputs[unitIndex] = group.Units[unitIndex];
                        hasUnitFallback = true;
                        continue;
                    }
                    outputs[unitIndex] = translatedGuarded.Text!;
                    hasTranslatedUnit |= IsTranslatedUnit(group.Units[unitIndex], translatedGuarded.Text!);
                    accepted.Add((group.CacheKeys[unitIndex], translatedGuarded.Text!));
                }
            }

            // Outputs are trimmed before joining. For example, "Hello " and " world" become "Hello
            // world" when the target uses spaces, and "你好" and "世界" become "你好世界" when it does
            // not.
            var joined = group.TargetUsesSpaces
                ? string.Join(' ', outputs.Select(output => output.Trim()))
                : string.Concat(outputs.Select(output => output.Trim()));
            var assembled = joined;
            // When a unit fell back, the joined text is used without a whole-text guard.
            // Otherwise, a rejection of the assembled text drops every unit to the original
            // fallback, and no cache writes happen, because caching comes later.
            if (!hasUnitFallback)
            {
                var assembledGuarded = TranslationOutputGuard.Guard(
                    group.SourceText,
                    joined,
                    TranslationScenario.NormalPage,
                    sourceLanguage,
                    targetLanguage);
                if (!assembledGuarded.CanCache)
                    return CreateGroupFallback(group);
                assembled = assembledGuarded.Text!;
            }

            // The cache is written only after the assembled-text guard passes and the plan is
            // still valid. A later reflow failure does not undo these writes.
            if (accepted.Count > 0)
            {
                if (!IsPlanValid(isPlanValid))
                    return null;
                cache.AddRange(accepted);
            }

            // Reflow uses the user font scale and the measurer; if the text cannot be composed
            // into the group's regions, the group shows its original text.
            if (!NormalPageGroupReflowComposer.TryComposeDisplayText(
                group,
                assembled,
                userFontScale,
                measurer,
                out var replacements))
            {
                var fallback = CreateGroupFallback(group);
                LogCompose(planContext, GroupRequestGroupHash(group), fallback.Replacements, fallback.Outcome);
                return fallback;
            }

            LogCompose(planContext, GroupRequestGroupHash(group), replacements,
                hasUnitFallback ? NormalPageTranslationOutcome.UnitFallback : NormalPageTranslationOutcome.Translated);
            // The final flag is true only for a mixed group, where some units fell back and at
            // least one unit really changed.
            return new NormalPageGroupTranslationResult(
                group.RequestIdentity,
                replacements,
                hasUnitFallback ? NormalPageTranslationOutcome.UnitFallback : NormalPageTranslationOutcome.Translated,
                hasUnitFallback && hasTranslatedUnit);
        }
        catch (Exception error) when (CanFallbackWithinFrame(error))
        {
            RecordTerminalFromException(error, terminalResults);
            return IsPlanValid(isPlanValid) ? CreateGroupFallback(group) : null;
        }
    }

    /// <summary>
    /// Builds original-text replacements through the reflow composer, marks them OriginalFallback,
    /// and sets the mixed flag to false.
    /// </summary>
    private static NormalPageGroupTranslationResult CreateGroupFallback(
        NormalPageGroupTranslationPlan group)
    {
        var replacements = NormalPageGroupReflowComposer.CreateOriginalTextFallback(group);
        return new NormalPageGroupTranslationResult(
            group.RequestIdentity,
            replacements,
            NormalPageTranslationOutcome.OriginalFallback,
            false);
    }

    /// <summary>
    /// Null results and every terminal value other than PartialTranslation are ignored.
    /// </summary>
    private static void RecordPartialTerminal(
        OnlineTranslationTerminalResult? terminalResult,
        ConcurrentQueue<OnlineTranslationTerminalResult> terminalResults)
    {
        if (terminalResult is { Terminal: OnlineTranslationTerminal.PartialTranslation })
            terminalResults.Enqueue(terminalResult);
    }

    /// <summary>
    /// Records only terminal metadata attached to the exception, and skips a Success terminal.
    /// </summary>
    private static void RecordTerminalFromException(
        Exception error,
        ConcurrentQueue<OnlineTranslationTerminalResult> terminalResults)
    {
        if (OnlineTranslationTerminalMetadata.TryGet(error, out var terminalResult) &&
            terminalResult.Terminal != OnlineTranslationTerminal.Success)
        {
            terminalResults.Enqueue(terminalResult);
        }
    }

    /// <summary>
    /// Ranks by recovery-action priority (highest first), then puts SubBatchFailed true before
    /// false, then takes the lowest status code, with a missing code ranked last. For example, two
    /// entries of priority 2 with codes 429 and none resolve to 429. An empty queue gives null.
    /// </summary>
    private static OnlineTranslationTerminalResult? SelectPreferredTerminalResult(
        IEnumerable<OnlineTranslationTerminalResult> terminalResults)
    {
        return terminalResults
            .OrderByDescending(terminal => GetTerminalPriority(
                OnlineTranslationFailurePolicy.DecideRecovery(terminal)))
            .ThenByDescending(terminal => terminal.SubBatchFailed)
            .ThenBy(terminal => terminal.StatusCode ?? int.MaxValue)
            .FirstOrDefault();
    }

    /// <summary>
    /// User-facing credential or account actions outrank persistent rejections, which outrank
    /// transient or network issues, which outrank content fallback. Any other action scores 0.
    /// </summary>
    private static int GetTerminalPriority(OnlineTranslationRecoveryAction action) => action switch
    {
        OnlineTranslationRecoveryAction.UserCredentialAction or
            OnlineTranslationRecoveryAction.UserAccountAction => 4,
        OnlineTranslationRecoveryAction.PersistentFailure or
            OnlineTranslationRecoveryAction.UnknownProviderRejection => 3,
        OnlineTranslationRecoveryAction.RetryTransient or
            OnlineTranslationRecoveryAction.CheckNetwork => 2,
        OnlineTranslationRecoveryAction.ContentFallback => 1,
        _ => 0
    };

    private static bool CanFallbackWithinFrame(Exception error) =>
        OnlineTranslationFailurePolicy.CanFallbackUnifiedFrame(error);

    /// <summary>
    /// A unit counts as translated only when its normalized source and normalized translation
    /// differ by ordinal comparison; CJK spacing is left unnormalized on the target side.
    /// </summary>
    private static bool IsTranslatedUnit(string source, string translated) =>
        !string.Equals(
            TranslationTextNormalizer.NormalizeSource(source),
            TranslationTextNormalizer.NormalizeTarget(translated, normalizeCjkSpacing: false),
            StringComparison.Ordinal);

    /// <summary>
    /// Logs one item per source. A missing translation position is hashed as null, and
    /// regionHashes, when given, must have at least as many entries as sources.
    /// </summary>
    private void LogTranslatorReturn(
        FramePlanContext planContext, string requestGroupHash,
        IReadOnlyList<string> sources,
        IReadOnlyList<string>? regionHashes,
        IReadOnlyList<string> translated)
    {
        if (diagnostics is null)
            return;
        for (var i = 0; i < sources.Count; i++)
            diagnostics.LogItem(
                planContext.SourceSequence, planContext.Revision, planContext.RecognitionEpoch,
                translationGeneration: -1, NormalPageItemStage.TranslatorReturn,
                requestGroupHash, displayRegionId: regionHashes is null ? "-" : regionHashes[i],
                NormalPageFrameDiagnostics.ComputeSourceHash(sources[i]),
                NormalPageFrameDiagnostics.ComputeTranslationHash(i < translated.Count ? translated[i] : null),
                chunkIndex: -1, itemIndex: i, NormalPageTranslationOrigin.TranslatorReturn,
                NormalPageFreshnessDiagnosticState.NotApplicable, commitSequence: -1L);
    }

    /// <summary>
    /// Logs one entry per replacement; the translated flag is true only for the Translated outcome,
    /// so UnitFallback groups log false.
    /// </summary>
    private void LogCompose(
        FramePlanContext planContext, string? requestGroupHash,
        IReadOnlyList<NormalPageDisplayReplacement> replacements, NormalPageTranslationOutcome outcome)
    {
        if (diagnostics is null)
            return;
        for (var i = 0; i < replacements.Count; i++)
        {
            var replacement = replacements[i];
            diagnostics.LogCompose(
                planContext.SourceSequence, planContext.Revision, planContext.RecognitionEpoch, requestGroupHash,
                NormalPageFrameDiagnostics.ComputeRegionIdentityHash(replacement.Identity),
                NormalPageFrameDiagnostics.ComputeRegionHash(replacement.Text),
                NormalPageFrameDiagnostics.ComputeSourceHash(replacement.Text.SourceText),
                NormalPageFrameDiagnostics.ComputeTranslationHash(replacement.Text.TranslatedText),
                itemIndex: i, translated: outcome == NormalPageTranslationOutcome.Translated);
        }
    }

    /// <summary>
    /// Called unconditionally from both stages. The null-conditional call skips evaluating its own
    /// hash arguments when diagnostics are off, but the caller's arguments are still computed.
    /// </summary>
    private void LogApply(
        FramePlanContext planContext, string? requestGroupHash, string regionHash, int itemIndex,
        string sourceText, string? storedTranslation, string appliedValue,
        NormalPageTranslationOrigin origin, TranslationGuardResult guarded)
    {
        diagnostics?.LogCacheApply(
            planContext.SourceSequence, planContext.Revision, planContext.RecognitionEpoch, translationGeneration: -1,
            requestGroupHash, regionHash, itemIndex,
            NormalPageFrameDiagnostics.ComputeSourceHash(sourceText),
            NormalPageFrameDiagnostics.ComputeTranslationHash(storedTranslation),
            NormalPageFrameDiagnostics.ComputeTranslationHash(appliedValue),
            NormalPageFrameDiagnostics.ComputeSourceHash(sourceText),
            origin,
            guarded.CanCache ? NormalPageGuardEvaluation.Passed : NormalPageGuardEvaluation.Failed,
            guarded.Reason,
            NormalPageFrameDiagnostics.ComputeSaltedHash("unified-frame-cache"));
    }

    /// <summary>
    /// The "group:" and "scalar:" prefixes keep the two kinds of request-group hash inputs apart.
    /// </summary>
    private static string GroupRequestGroupHash(NormalPageGroupTranslationPlan group) =>
        NormalPageFrameDiagnostics.ComputeSaltedHash("group:" + group.Identity.Value);

    private static string ScalarRequestGroupHash(NormalPageScalarTranslationPlan scalar) =>
        NormalPageFrameDiagnostics.ComputeSaltedHash("scalar:" +
            NormalPageFrameDiagnostics.ComputeRegionIdentityHash(scalar.DisplaySlot.Identity));

    /// <summary>
    /// A sequential first pass resolves each scalar from a guarded existing translation, then from
    /// a guarded cache entry, and otherwise marks it as a miss. Misses are then translated in
    /// concurrent chunks. An exception in the first pass turns only that slot into an original
    /// fallback, whatever the exception type. Returns null on invalidation.
    /// </summary>
    private async Task<NormalPageScalarTranslationResult[]?> ExecuteScalarsAsync(
        IReadOnlyList<NormalPageScalarTranslationPlan> scalars,
        SemaphoreSlim concurrency,
        Func<bool> isPlanValid,
        FramePlanContext planContext,
        ConcurrentQueue<OnlineTranslationTerminalResult> terminalResults)
    {
        var results = new NormalPageScalarTranslationResult[scalars.Count];
        var misses = new List<int>();
        for (var index = 0; index < scalars.Count; index++)
        {
            if (!IsPlanValid(isPlanValid))
                return null;
            var scalar = scalars[index];
            var existing = scalar.DisplaySlot.ExistingTranslation;
            // An existing translation the guard rejects falls through to the cache lookup below.
            if (existing is not null)
            {
                try
                {
                    var existingGuarded = TranslationOutputGuard.Guard(
                    scalar.SourceText,
                    existing,
                    TranslationScenario.NormalPage,
                    sourceLanguage,
                    targetLanguage);
                    LogApply(planContext, ScalarRequestGroupHash(scalar),
                             NormalPageFrameDiagnostics.ComputeRegionIdentityHash(scalar.DisplaySlot.Identity),
                             index, scalar.SourceText, existing,
                             existingGuarded.CanCache ? existingGuarded.Text! : string.Empty,
                             NormalPageTranslationOrigin.ExistingTranslation, existingGuarded);
                    if (existingGuarded.CanCache)
                    {
                        results[index] = CreateScalarResult(scalar, existingGuarded.Text!,
                            NormalPageTranslationOutcome.Translated);
                        continue;
                    }
                }
                catch (Exception)
                {
                    results[index] = CreateScalarResult(scalar, scalar.SourceText,
                        NormalPageTranslationOutcome.OriginalFallback);
                    continue;
                }
            }
            try
            {
                if (cache.Contains(scalar.CacheKey))
                {
                    var cachedTranslation = cache.Get(scalar.CacheKey);
                    var cachedGuarded = TranslationOutputGuard.Guard(
                    scalar.SourceText,
                    cachedTranslation,
                    TranslationScenario.NormalPage,
                    sourceLanguage,
                    targetLanguage);
                    LogApply(planContext, ScalarRequestGroupHash(scalar),
                             NormalPageFrameDiagnostics.ComputeRegionIdentityHash(scalar.DisplaySlot.Identity),
                             index, scalar.SourceText, cachedTranslation,
                             cachedGuarded.CanCache ? cachedGuarded.Text! : string.Empty,
                             NormalPageTranslationOrigin.CacheExact, cachedGuarded);
                    if (cachedGuarded.CanCache)
                    {
                        results[index] = CreateScalarResult(scalar, cachedGuarded.Text!,
                            NormalPageTranslationOutcome.Translated);
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                results[index] = CreateScalarResult(scalar, scalar.SourceText,
                    NormalPageTranslationOutcome.OriginalFallback);
                continue;
            }
            // Reached only when neither the existing translation nor the cache supplied accepted
            // text.
            misses.Add(index);
        }

        // Each chunk writes only its own indices into results, so the chunks fill one shared
        // array.
        var chunkTasks = misses.Chunk(ScalarChunkSize)
            .Select(chunk => ExecuteScalarChunkWithConcurrencyAsync(
                scalars, chunk, results, concurrency, isPlanValid, planContext, terminalResults));
        var success = await Task.WhenAll(chunkTasks).ConfigureAwait(false);
        // A chunk returns false only on invalidation, so one false discards the scalar stage.
        if (success.Any(value => !value))
            return null;
        // Compose logging runs once, after all chunks, in slot order.
        if (diagnostics is not null)
            for (var index = 0; index < results.Length; index++)
        {
            var scalarResult = results[index];
            if (scalarResult is not null)
                LogCompose(planContext, ScalarRequestGroupHash(scalars[index]),
                           [scalarResult.Replacement], scalarResult.Outcome);
        }
        return results;
    }

    /// <summary>
    /// Returns false only when the plan became invalid. Returns true even when every slot in the
    /// chunk fell back, because the fallbacks are already written into results.
    /// </summary>
    private async Task<bool> ExecuteScalarChunkWithConcurrencyAsync(
        IReadOnlyList<NormalPageScalarTranslationPlan> scalars,
        int[] indices,
        NormalPageScalarTranslationResult[] results,
        SemaphoreSlim concurrency,
        Func<bool> isPlanValid,
        FramePlanContext planContext,
        ConcurrentQueue<OnlineTranslationTerminalResult> terminalResults)
    {
        await concurrency.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsPlanValid(isPlanValid))
                return false;
            // Requests follow the order of indices, so translations[slot] belongs to scalar
            // indices[slot].
            var requests = indices
                .Select(index => new TextInfo(scalars[index].SourceText)
                {
                    Context = scalars[index].Context
                })
                .ToArray();
            if (!IsPlanValid(isPlanValid))
                return false;
            string[]? translations;
            try
            {
                var outcome = await OnlineTranslationInvoker.TranslateAsync(translator, requests)
                    .ConfigureAwait(false);
                RecordPartialTerminal(outcome.TerminalResult, terminalResults);
                translations = outcome.Translations;
                // On a count mismatch, every slot of the chunk is guarded with a null translation.
                if (translations.Length != requests.Length)
                    translations = null;
            }
            catch (Exception error) when (CanFallbackWithinFrame(error))
            {
                RecordTerminalFromException(error, terminalResults);
                if (!IsPlanValid(isPlanValid))
                    return false;
                translations = null;
            }
            if (diagnostics is not null)
                foreach (var index in indices)
                {
                    var scalar = scalars[index];
                    // The position within the chunk, used to pick this scalar's translation.
                    var slot = Array.IndexOf(indices, index);
                    LogTranslatorReturn(planContext, ScalarRequestGroupHash(scalar),
                        sources: [scalar.SourceText],
                        regionHashes: [NormalPageFrameDiagnostics.ComputeRegionIdentityHash(scalar.DisplaySlot.Identity)],
                        translated: translations is null || slot >= translations.Length
                            ? Array.Empty<string>() : [translations[slot]]);
                }
            if (!IsPlanValid(isPlanValid))
                return false;

            var accepted = new List<(string CacheKey, string Translation)>(indices.Length);
            for (var slot = 0; slot < indices.Length; slot++)
            {
                var index = indices[slot];
                var scalar = scalars[index];
                var translated = translations is not null && slot < translations.Length ? translations[slot] : null;
                var guarded = TranslationOutputGuard.Guard(
                    scalar.SourceText,
                    translated,
                    TranslationScenario.NormalPage,
                    sourceLanguage,
                    targetLanguage);
                // A rejected translation falls back to source text, and CreateScalarResult may
                // blank the slot further if even that does not fit.
                if (!guarded.CanCache)
                {
                    results[index] = CreateScalarResult(scalar, scalar.SourceText,
                        NormalPageTranslationOutcome.OriginalFallback);
                    continue;
                }

                results[index] = CreateScalarResult(scalar, guarded.Text!,
                    NormalPageTranslationOutcome.Translated);
                accepted.Add((scalar.CacheKey, guarded.Text!));
            }

            // The cache is written once per chunk, and only while the plan is still valid.
            if (accepted.Count > 0)
            {
                if (!IsPlanValid(isPlanValid))
                    return false;
                cache.AddRange(accepted);
            }

            return true;
        }
        catch (Exception error) when (CanFallbackWithinFrame(error))
        {
            RecordTerminalFromException(error, terminalResults);
            if (!IsPlanValid(isPlanValid))
                return false;
            // An exception after translation, such as from the guard or the cache, resets every
            // slot in the chunk to original text, overwriting any results already written.
            foreach (var index in indices)
            {
                var scalar = scalars[index];
                results[index] = CreateScalarResult(scalar, scalar.SourceText,
                    NormalPageTranslationOutcome.OriginalFallback);
            }
            return true;
        }
        finally
        {
            concurrency.Release();
        }
    }

    /// <summary>
    /// Uses the existing translation as Translated when there is one; otherwise uses the source
    /// text as UnitFallback.
    /// </summary>
    private NormalPageScalarTranslationResult CreateScalarResult(
        NormalPageScalarTranslationPlan scalar)
    {
        return CreateScalarResult(
            scalar,
            scalar.DisplaySlot.ExistingTranslation ?? scalar.SourceText,
            scalar.DisplaySlot.ExistingTranslation is null
                ? NormalPageTranslationOutcome.UnitFallback
                : NormalPageTranslationOutcome.Translated);
    }

    /// <summary>
    /// Tries the requested text first. If it does not fit and was a Translated result that differs
    /// from the source, it tries the source text as OriginalFallback. Otherwise it shows an empty,
    /// transparent rectangle. For example, an overlong translation in a small slot shows the source
    /// if the source fits, and a blank slot if it does not.
    /// </summary>
    private NormalPageScalarTranslationResult CreateScalarResult(
        NormalPageScalarTranslationPlan scalar,
        string translated,
        NormalPageTranslationOutcome outcome)
    {
        if (TryFitScalarText(scalar, translated, out var fitted))
        {
            return new NormalPageScalarTranslationResult(
                scalar.RequestIdentity,
                new NormalPageDisplayReplacement(scalar.DisplaySlot.Identity, fitted),
                outcome);
        }
        if (outcome == NormalPageTranslationOutcome.Translated &&
            !string.Equals(translated, scalar.SourceText, StringComparison.Ordinal) &&
            TryFitScalarText(scalar, scalar.SourceText, out var restored))
        {
            return new NormalPageScalarTranslationResult(
                scalar.RequestIdentity,
                new NormalPageDisplayReplacement(scalar.DisplaySlot.Identity, restored),
                NormalPageTranslationOutcome.OriginalFallback);
        }
        return new NormalPageScalarTranslationResult(
            scalar.RequestIdentity,
            new NormalPageDisplayReplacement(
                scalar.DisplaySlot.Identity,
                scalar.DisplaySlot.CreateTextRect(string.Empty) with { Background = System.Drawing.Color.Transparent }),
            NormalPageTranslationOutcome.OriginalFallback);
    }

    /// <summary>
    /// Any exception from the composer counts as "does not fit", with a null rectangle.
    /// </summary>
    private bool TryFitScalarText(
        NormalPageScalarTranslationPlan scalar,
        string text,
        out TextRect fitted)
    {
        try
        {
            return NormalPageScalarDisplayComposer.TryCompose(
                scalar.DisplaySlot, text, measurer, out fitted);
        }
        catch (Exception)
        {
            fitted = null!;
            return false;
        }
    }

    /// <summary>
    /// An exception thrown by the validity callback counts as an invalid plan, so every checkpoint
    /// stops work instead of failing.
    /// </summary>
    private static bool IsPlanValid(Func<bool> isPlanValid)
    {
        try
        {
            return isPlanValid();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Carries the three plan identifiers that every diagnostics call records.
    /// </summary>
    private readonly record struct FramePlanContext(
        long SourceSequence,
        long Revision,
        long RecognitionEpoch)
    {
        public static FramePlanContext From(NormalPageFrameTranslationPlan plan)
        {
            return new FramePlanContext(
                plan.Lease.SourceSequence,
                plan.Revision,
                plan.RecognitionEpoch);
        }
    }
}
