/*
 * The translation windows' shared pipeline below the WinRT frame: from a captured frame's BGRA
 * pixels to the display texts. Each frame gets block and structure signatures and a frame hash,
 * and the frame-change policies decide whether the last OCR is reused, the page must settle (the
 * fallback timer analyses again) or the frame is recognised; a normal page that changed under its
 * texts only through persistent motion (a video, an animation) keeps the texts lying in safe
 * blocks. A normal page with a layout-giving OCR and a capable engine runs through
 * NormalPageFrameTranslationModule and its executor and the
 * UI drain; every other scene, and a normal page without sentence reflow, runs the legacy path
 * (subtitle tracking, stale-text filter, temporal tracker, carry-forward, cache, rejected
 * fallbacks). A normal page that cannot be taken over whole runs the old sentence-reflow path:
 * its planned sentences are composed over their rows, the other lines take the legacy path. The
 * filters run before and after translation in ascending Priority, the colour module last. A game
 * in dialogue-areas mode reads and shows those areas alone. Nothing
 * is translated unless the licence check passes; a blown fuse stops the pipeline. Online failures
 * go through the recovery coordinator and the UI state to the host's message; the pipeline retries
 * only for a translator that does not retry itself (TranslationRetryOwnershipPolicy). The host (the view model) does the OCR, the filter context and the colour of a frame.
 */
using System.Drawing;
using Microsoft.Extensions.Logging;
using TransLens.Modules.Cache;
using TransLens.Modules.Reflow;
using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

/// <summary>One captured frame: BGRA pixels, and the host's own frame object (null for a crop).</summary>
internal sealed record PipelineFrame(byte[] Pixels, int Width, int Height, int Stride, object? Source = null);

/// <summary>What the licence check before a translation allows.</summary>
internal enum TranslationLicenseVerdict
{
    /// <summary>The licence passes; translation may run.</summary>
    Allowed,

    /// <summary>The licence does not pass; nothing is translated.</summary>
    Denied,

    /// <summary>The tamper fuse has blown; the work stops.</summary>
    Stopped,
}

/// <summary>The user's answer to an online-translation message.</summary>
internal enum PipelineAlertChoice
{
    None,
    Retry,
    OpenSettings,
}

/// <summary>What the pipeline needs from its view model: the frame's OCR, filter context and colours, and the user.</summary>
internal interface ITranslationPipelineHost
{
    /// <summary>The OCR module's name.</summary>
    string OcrName { get; }

    /// <summary>Whether the OCR gives the paragraph layout of its lines.</summary>
    bool HasLayoutProvider { get; }

    /// <summary>Recognises the frame; the batch's TextRects are in the frame's pixels.</summary>
    ValueTask<OcrRecognitionBatch> RecognizeAsync(PipelineFrame frame);

    /// <summary>The filter context of the frame.</summary>
    FilterContext CreateFilterContext(PipelineFrame frame);

    /// <summary>Sets the texts' overlay colours from the frame.</summary>
    ValueTask<IEnumerable<TextRect>> ConvertColorAsync(PipelineFrame frame, IEnumerable<TextRect> texts);

    /// <summary>Shows the online-translation message and returns the button pressed.</summary>
    Task<PipelineAlertChoice> ShowAlertAsync(string title, string message, string? primary, string? secondary, string? close);

    /// <summary>Opens the settings of the target.</summary>
    Task OpenSettingsAsync();

    /// <summary>Opens the error report for an unexpected error.</summary>
    Task ReportErrorAsync(Exception error);
}

/// <summary>The capture → OCR → filters → translate → display pipeline of one translation window.</summary>
internal sealed class TranslationPipeline : IDisposable
{
    private const int GridRows = 8;
    private const int GridCols = 8;
    private const double ScrollThreshold = 0.35;
    private const double MeaningfulChangeThreshold = 0.01;
    private const double MotionThreshold = 0.05;
    private const double ImmediateHideThreshold = 0.25;
    private const int SettleMilliseconds = 250;
    private const int MinOcrIntervalMilliseconds = 100;
    private const int MaxDynamicBlocks = 2;
    private const double FastSceneCacheThreshold = 0.85;
    private const bool SentenceReflowEnabled = true;

    private readonly TargetSettings target;
    private readonly CustomTranslationParam scene;
    private readonly ITranslateModule translator;
    private readonly ICacheModule cache;
    private readonly IReadOnlyList<IFilterModule> filters;
    private readonly ITranslationPipelineHost host;
    private readonly Func<TranslationLicenseVerdict> checkLicense;
    private readonly ILogger logger;
    private readonly SynchronizationContext? ui;
    private readonly string cachePrefix;

    private readonly CaptureSessionCoordinator session = new();
    private readonly SemaphoreSlim activity = new(1, 1);
    private readonly DeferredCleanupCoordinator cleanup;
    private readonly AnalysisDispatchCoordinator dispatch = new();
    private readonly ITimer fallbackTimer;
    private readonly FrameMotionTracker motion = new();
    private readonly DynamicRegionImmunityTracker immunity = new(MaxDynamicBlocks);
    private readonly OcrRecognitionBaseline ocrBaseline = new();
    private readonly OverlayFreshnessGate freshness;
    private readonly TranslationGenerationGate translationGate = new();
    private readonly NormalPageFrameTranslationModule? module;
    private readonly NormalPageFrameTranslationExecutor? executor;
    private readonly IReflowTextMeasurer? measurer;
    private readonly NormalPageFrameDiagnostics diagnostics;
    private readonly NormalPageScrollCoordinator scroll = new(SettleMilliseconds);
    private readonly NormalPageSourceConsistencyCoordinator consistency = new();
    private readonly SentenceReflowEngineDescriptor? engine;
    private readonly SubtitleRegion searchBand;
    private readonly SubtitleRegion[] gameAreas;
    private readonly StaleTextDetector staleText = new();
    private readonly TemporalTextTracker temporal = new();
    private readonly RejectedFallbackTracker rejected = new(recordOrigins: false);
    private readonly OnlineTranslationRecoveryCoordinator recovery = new(TimeProvider.System);
    private readonly OnlineTranslationUiState onlineUi = new();
    private readonly List<ITimer> retryTimers = [];

    private PipelineFrame? latestFrame;
    private Task running = Task.CompletedTask;
    private SubtitleTrackingState subtitle = SubtitleTrackingState.Initial;
    private IReadOnlyList<TextRect> lastTranslated = [];
    private long[] shownStructure = [];
    private bool[] occupied = [];
    private (int Width, int Height) shownSize;
    private long lastMeaningfulChange;
    private long lastOcrTicks;
    private long frameSequence;

    public TranslationPipeline(
        TargetSettings target,
        CustomTranslationParam scene,
        string? modelStorageRoot,
        ITranslateModule translator,
        ICacheModule cache,
        IEnumerable<IFilterModule> filters,
        Func<IReflowTextMeasurer> measurer,
        ITranslationPipelineHost host,
        Func<TranslationLicenseVerdict> checkLicense,
        ILogger logger,
        string windowName)
    {
        this.target = target;
        this.scene = scene;
        this.translator = translator;
        this.cache = cache;
        this.host = host;
        this.checkLicense = checkLicense;
        this.logger = logger;
        ui = SynchronizationContext.Current;
        this.filters = [.. filters
            .Where(f => f.Priority != FilterPriority.OcrBufferFilter || SceneTemporalFilterPolicy.ShouldUseLegacyOcrBuffer(scene.SceneMode))
            .OrderBy(f => f.Priority)];
        var language = target.Language;
        cachePrefix = $"{translator.Name}|{language.Source}|{language.Target}|{scene.SceneMode}|";
        cleanup = new DeferredCleanupCoordinator(activity, error => logger.LogWarning(error, "释放帧资源失败"));
        fallbackTimer = TimeProvider.System.CreateTimer(_ => _ = RequestAnalysisAsync(rerunWhenRunning: false), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        freshness = OverlayFreshnessGate.ForScenario(scene.SceneMode);
        searchBand = SubtitleTrackingPolicy.BuildSearchBand(scene.GetActiveAreas().Select(a => new SubtitleRegion(a.X, a.Y, a.Width, a.Height)));
        gameAreas = [.. SceneHashRegionPolicy.SelectGameRegions(scene.SceneMode, scene.GameScanMode, scene.GetActiveAreas())
            .Select(a => new SubtitleRegion(a.X, a.Y, a.Width, a.Height))];
        diagnostics = NormalPageFrameDiagnostics.Create(logger);

        var hasEngine = SentenceReflowEngineCapabilityResolver.TryResolve(translator.Name, language, modelStorageRoot, out engine);
        if (SentenceReflowActivationPolicy.ShouldUse(SentenceReflowEnabled, scene.SceneMode, host.HasLayoutProvider, hasEngine))
        {
            module = NormalPageFrameTranslationModule.CreateForScenario(scene.SceneMode);
            this.measurer = measurer();
            executor = new NormalPageFrameTranslationExecutor(translator, cache, this.measurer, language.Source, language.Target, 1.0,
                NormalPageTranslationSchedulingPolicy.CanUseLatestPlanScheduling(translator.Name) ? 4 : 1, language.IsSourceAutoDetect, diagnostics);
        }
        diagnostics.LogInitialization(windowName, scene.SceneMode, host.OcrName, translator.Name, SentenceReflowEnabled,
            host.HasLayoutProvider, hasEngine, module is not null);
    }

    /// <summary>The texts the view shows now, in frame pixels.</summary>
    public IReadOnlyList<TextRect> DisplayTexts { get; private set; } = [];

    /// <summary>A short non-modal notice about online translation, or null.</summary>
    public string? Notice { get; private set; }

    /// <summary>Raised on the UI context after <see cref="DisplayTexts"/> or <see cref="Notice"/> changed.</summary>
    public event EventHandler? DisplayChanged;

    /// <summary>Raised when the licence's tamper fuse stopped the pipeline.</summary>
    public event EventHandler? Stopped;

    /// <summary>The capture session, which the view model's capture recovery observes.</summary>
    public CaptureSessionCoordinator Session => session;

    /// <summary>Starts a session (on start or target change): earlier frames and results no longer count.</summary>
    public void Start() => session.Reset(true, () => ResetSessionState(active: true));

    /// <summary>Stops the session; frames are dropped until the next start.</summary>
    public void Stop() => session.Reset(false, () => ResetSessionState(active: false));

    /// <summary>Runs <paramref name="release"/> once no frame is being analysed.</summary>
    public void RequestCleanup(Action release) => cleanup.RequestCleanup(release);

    /// <summary>Takes the newest frame and analyses it; completes when the analysis it started or joined is done.</summary>
    public Task SubmitAsync(PipelineFrame frame)
    {
        if (!session.TryObserve(out _))
            return Task.CompletedTask;
        Interlocked.Exchange(ref latestFrame, frame);
        return RequestAnalysisAsync(rerunWhenRunning: true);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        session.Close(() => ResetSessionState(active: false));
        fallbackTimer.Dispose();
        lock (retryTimers)
            retryTimers.ForEach(t => t.Dispose());
        module?.Close();
    }

    private Task RequestAnalysisAsync(bool rerunWhenRunning)
    {
        lock (dispatch)
        {
            if (dispatch.Request(rerunWhenRunning))
                running = RunAnalysesAsync();
            return running;
        }
    }

    private async Task RunAnalysesAsync()
    {
        await Task.Yield();
        do
        {
            if (!dispatch.TryBegin())
                return;
            try
            {
                if (Volatile.Read(ref latestFrame) is { } frame && session.TryBegin(out var lease))
                    await AnalyseAsync(frame, lease!).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                logger.LogError(error, "翻译流水线出错");
                try
                {
                    await host.ReportErrorAsync(error).ConfigureAwait(false);
                }
                catch (Exception reportError)
                {
                    logger.LogError(reportError, "无法打开错误报告");
                }
            }
        }
        while (dispatch.Complete());
    }

    private void ResetSessionState(bool active)
    {
        dispatch.CancelScheduled();
        fallbackTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        Interlocked.Exchange(ref latestFrame, null);
        motion.Reset();
        immunity.RevokeAll();
        ocrBaseline.Reset();
        translationGate.Reset();
        consistency.Reset();
        temporal.Reset();
        module?.Reset(active);
        freshness.Reset(suppressUntilFreshRecognition: true);
        subtitle = SubtitleTrackingState.Initial;
        (lastTranslated, shownStructure, occupied) = ([], [], []);
        SetDisplay([]);
    }

    private async Task AnalyseAsync(PipelineFrame frame, CaptureSessionLease lease)
    {
        await activity.WaitAsync().ConfigureAwait(false);
        try
        {
            var now = Environment.TickCount64;
            var signature = BlockSignature(frame);
            var structure = StructureSignature(frame);
            var snapshot = motion.Analyze(signature);
            var frameHash = FrameHash(frame, signature);
            immunity.PruneExpired(now);
            if (executor is not null && NormalPageCaptureSlotPolicy.ShouldUse(module is not null, scroll is not null, consistency is not null))
                await AnalyseNormalPageAsync(frame, lease, now, signature, structure, snapshot, frameHash).ConfigureAwait(false);
            else
                await AnalyseLegacyAsync(frame, lease, now, signature, snapshot, frameHash).ConfigureAwait(false);
        }
        finally
        {
            activity.Release();
            cleanup.DrainAfterActivityRelease();
        }
    }

    /// <summary>Frame-change decision shared by both paths; Recognize when the reused texts cannot be shown.</summary>
    private FrameChangeAction Decide(long now, long acceptedAt, double frameRatio, double sinceOcrRatio, long frameHash)
    {
        lastMeaningfulChange = FrameChangePolicy.UpdateSettleTimestamp(lastMeaningfulChange, now, frameRatio, MeaningfulChangeThreshold);
        if (ocrBaseline.CanReuse(frameHash, freshness.CanShowReusedTexts))
            return FrameChangeAction.Reuse;
        var decision = FrameChangePolicy.DecideNormalPage(ocrBaseline.HasValue, frameRatio, sinceOcrRatio, acceptedAt, now,
            lastMeaningfulChange, ScrollThreshold, MeaningfulChangeThreshold, MotionThreshold, SettleMilliseconds);
        lastMeaningfulChange = decision.LastMeaningfulChangeTimestamp;
        if (decision.Action == FrameChangeAction.Reuse && !freshness.CanShowReusedTexts)
            return FrameChangeAction.Recognize;
        if (decision.Action == FrameChangeAction.Recognize && OcrThrottlePolicy.ShouldThrottle(now, lastOcrTicks, MinOcrIntervalMilliseconds))
            return FrameChangeAction.WaitForSettle;
        return decision.Action;
    }

    private void WaitForSettle() => fallbackTimer.Change(TimeSpan.FromMilliseconds(SettleMilliseconds), Timeout.InfiniteTimeSpan);

    private void Hide() => SetDisplay([]);

    private async Task AnalyseNormalPageAsync(PipelineFrame frame, CaptureSessionLease lease, long now,
        long[] signature, long[] structure, FrameMotionSnapshot snapshot, long frameHash)
    {
        if (!module!.TryBeginCapture(out var captureLease)
            || !NormalPageCaptureAcceptanceCoordinator.TryAccept(module, captureLease!, signature, structure, now,
                DisplayTexts.Count > 0, ocrBaseline.BlockSignature.Span, shownStructure,
                OverlayTextBlockChangePolicy.ExcludePersistentMotion(occupied, snapshot.PersistentMotionMask), freshness, translationGate,
                out var accepted, out var becameSuppressed))
            return;
        if (becameSuppressed)
            freshness.TryApplySuppressed(Hide);

        var features = VerticalFrameDisplacementEstimator.ExtractBgraFeatures(frame.Pixels, frame.Width, frame.Height, frame.Stride);
        var observation = NormalPageScrollSuppressionCoordinator.ObserveAcceptedFrame(scroll, module, accepted, features,
            becameSuppressed, freshness, translationGate);
        diagnostics.LogScrollMotion(accepted.Sequence, observation);
        if (observation.Decision.ShouldHideOverlay)
            freshness.TryApplySuppressed(Hide);
        if (observation.Decision.ShouldInvalidateWork)
            immunity.RevokeOnLargeMotion(snapshot.ChangedBlocksSince(ocrBaseline.BlockSignature.Span, signature.Length));
        consistency.TryAcceptFrame(accepted.Sequence, features, structure, out var sourceFrame);

        var frameRatio = snapshot.EffectiveFrameChangeRatio(ScrollThreshold);
        var sinceOcr = immunity.ChangedRatioExcludingImmune(ocrBaseline.BlockSignature.Span, signature, snapshot.PersistentMotionMask, now);
        if (FrameChangePolicy.ShouldHideStaleOverlay(ocrBaseline.HasValue, frameRatio, sinceOcr, ImmediateHideThreshold)
            && StaleOverlaySuppressionCoordinator.Invalidate(freshness, translationGate, module))
            freshness.TryApplySuppressed(Hide);
        var action = observation.Decision.ShouldDeferRecognition
            ? FrameChangeAction.WaitForSettle
            : Decide(now, accepted.AcceptedTimestamp, frameRatio, sinceOcr, frameHash);
        if (action == FrameChangeAction.Reuse)
        {
            var reused = SelectMotionReuse(frame, structure, snapshot);
            freshness.TryPublishReuse(freshness.BeginRecognition(), () =>
            {
                if (reused is not null && reused.Length < DisplayTexts.Count)
                    SetDisplay(reused);
            });
            return;
        }
        if (action == FrameChangeAction.WaitForSettle)
        {
            WaitForSettle();
            return;
        }

        lastOcrTicks = now;
        var epoch = freshness.BeginRecognition();
        if (!module.TryBeginRecognition(accepted, epoch, out var recognition))
            return;
        NormalPageRecognitionSourceLease? sourceLease = null;
        if (sourceFrame is not null)
            consistency.TryBeginRecognition(sourceFrame, out sourceLease);
        var batch = await host.RecognizeAsync(frame).ConfigureAwait(false);
        var context = host.CreateFilterContext(frame);
        var texts = await RunFiltersAsync(batch.TextRects, context, pre: true).ConfigureAwait(false);
        var generation = translationGate.Observe(texts);
        if (!freshness.CanCommit(epoch))
            return;

        var bindings = SentenceReflowLayoutMatcher.Match(batch, texts);
        var mask = OverlayTextBlockChangePolicy.BuildOccupiedMask(texts, frame.Width, frame.Height, GridRows, GridCols);
        NormalPageSourceProof? proof = null;
        if (sourceLease is not null)
        {
            var verdict = consistency.CompleteRecognition(sourceLease, mask, out proof);
            if (verdict.Status == NormalPageSourceConsistencyStatus.RetryLatestFrame)
            {
                WaitForSettle();
                return;
            }
            if (verdict.Status != NormalPageSourceConsistencyStatus.Consistent)
                return;
        }
        if (!NormalPageRecognizedFrame.TryCapture(texts, recognition!, frame.Width, frame.Height, bindings, out var recognized))
            return;
        var observed = new NormalPageFrameObservationResult(
            (proof is not null
                ? module.TryObserveSourceValidated(recognition!, recognized, mask, proof, out var frameObservation)
                : module.TryObserve(recognition!, recognized, mask, out frameObservation))
                ? NormalPageFrameObservationStatus.Succeeded
                : NormalPageFrameObservationStatus.Rejected,
            frameObservation!);
        if (observed.Status != NormalPageFrameObservationStatus.Succeeded)
        {
            ocrBaseline.CompleteObservation(observed.Status, new OcrRecognitionCandidate(frameHash, [.. signature]));
            return;
        }

        var language = target.Language;
        var legacyPlans = bindings
            .Select(binding => SentenceReflowGroupPlanner.TryCreateTranslationPlan(binding, engine!, language.Source, language.Target, translator.Name, out var plan) ? plan : null)
            .OfType<SentenceReflowTranslationPlan>()
            .ToArray();
        var status = module.PrepareTranslationTakeover(observed.Observation, bindings, legacyPlans, cachePrefix, out var framePlan);
        if (status == NormalPageTakeoverStatus.Unavailable)
        {
            module.DeactivateUiForLegacyFallback();
            await TranslateAndShowAsync(frame, lease, epoch, generation, texts, context, frameHash, signature, settled: true, legacyPlans).ConfigureAwait(false);
            module.NoteLegacyVisibleDisplay(DisplayTexts);
            return;
        }
        if (status == NormalPageTakeoverStatus.Stale || framePlan is null || !module.TryPreparePlan(framePlan) || !module.TryActivateUi(framePlan))
            return;
        if (!LicenseAllows())
        {
            module.TryAbandonPreparedPlan(framePlan);
            return;
        }

        NormalPageFrameTranslationResult? result;
        try
        {
            result = await executor!.ExecuteAsync(framePlan, () =>
                module.CanUsePreparedPlan(framePlan) && freshness.CanCommit(epoch) && translationGate.CanCommit(generation)).ConfigureAwait(false);
        }
        catch (Exception error) when (OnlineTranslationTerminalMetadata.TryGet(error, out var terminal) && terminal is not null)
        {
            await HandleOnlineOutcomeAsync(terminal, texts).ConfigureAwait(false);
            return;
        }
        if (result is null)
            return;
        await HandleOnlineOutcomeAsync(result.OnlineTranslationTerminalResult, texts).ConfigureAwait(false);

        var changed = snapshot.ChangedBlocksSince(ocrBaseline.BlockSignature.Span, MaxDynamicBlocks + 1);
        var effects = new NormalPageRecognitionCommitEffects(frameHash, signature, changed,
            DisplayTexts.Select(t => t.SourceText).SequenceEqual(texts.Select(t => t.SourceText)), now);
        if (result.TryWithVisualBaseline(signature, structure, mask, frame.Width, frame.Height, proof, null, effects, out var withBaseline)
            && module.TryEnqueueResult(withBaseline))
            await DrainUiAsync(frame, lease, epoch).ConfigureAwait(false);
    }

    /// <summary>
    /// When the blocks under the shown texts changed only through persistent motion (a video, an animation), the shown
    /// texts that lie entirely in unchanged or moving blocks; null when the page did not change there or none qualifies.
    /// </summary>
    private TextRect[]? SelectMotionReuse(PipelineFrame frame, long[] structure, FrameMotionSnapshot snapshot) =>
        OverlayTextBlockChangePolicy.HasAnyOccupiedChange(shownStructure, structure, occupied)
        && OverlayTextBlockChangePolicy.TryBuildPersistentMotionReuseMask(shownStructure, structure, occupied, snapshot.PersistentMotionMask,
            shownSize.Width, shownSize.Height, frame.Width, frame.Height, out var safe)
        && PersistentMotionTextReusePlan.TryCreate(safe, frame.Width, frame.Height, GridRows, GridCols, out var plan)
        && plan!.TrySelectSafeTexts(DisplayTexts, out var selected)
            ? selected
            : null;

    /// <summary>Drains the module's UI queue to the display, under the session and freshness gates.</summary>
    private async Task DrainUiAsync(PipelineFrame frame, CaptureSessionLease lease, long epoch)
    {
        var reschedule = true;
        while (reschedule && module!.TryAcquireUiDrain(out var drain))
        {
            reschedule = false;
            if (!module.TryDrainUi(drain, out var commit))
            {
                module.AbandonUiDrain(drain);
                return;
            }
            var applied = false;
            switch (commit.Kind)
            {
                case NormalPageUiCommitKind.Publish:
                    var shown = await PostProcessAsync(frame, commit.DisplayTexts).ConfigureAwait(false);
                    applied = await OnUiAsync(() => session.TryCommit(lease, () => module.TryApplyAuthorizedUiPublish(drain, commit,
                        () => freshness.TryPublishFresh(epoch, () => SetDisplay(shown))))).ConfigureAwait(false);
                    if (applied)
                        CommitRecognition(commit.VisualBaseline);
                    break;
                case NormalPageUiCommitKind.FilterStale:
                    applied = module.TryApplyAuthorizedUiFilter(drain, commit, () => { SetDisplay(commit.DisplayTexts); return true; });
                    break;
                case NormalPageUiCommitKind.Hide when commit.FreshClear is not null:
                    applied = module.TryApplyAuthorizedUiFreshClear(drain, commit, () => { SetDisplay([]); return true; });
                    break;
                default:
                    applied = module.TryAuthorizeUiCommit(drain, commit);
                    if (applied && commit.Kind == NormalPageUiCommitKind.Hide)
                        SetDisplay([]);
                    break;
            }
            if (!applied)
            {
                module.AbandonUiDrain(drain);
                return;
            }
            module.TryFinalizeUiCommit(drain, commit, out _, out reschedule);
            logger.LogDebug("界面提交 {Kind} {Identity}", commit.Kind, NormalPageUiCommitIdentity.ForUnifiedFrame(
                commit.Plan?.Lease.SourceSequence, commit.Plan?.Revision, commit.Plan?.RecognitionEpoch, commit.Sequence));
        }
    }

    /// <summary>After a fresh publish: the OCR baseline, the immunity and the occupied blocks follow the shown recognition.</summary>
    private void CommitRecognition(NormalPageVisualBaseline? baseline)
    {
        baseline?.RecognitionCommitEffects?.CommitOnce(effects =>
        {
            ocrBaseline.CompleteObservation(NormalPageFrameObservationStatus.Succeeded,
                new OcrRecognitionCandidate(effects.FrameHash ?? 0, effects.BlockSignature.ToArray()));
            immunity.NoteRecognition(effects.ImmunityChangedBlocks ?? [], effects.SlotsEquivalent, effects.RecognitionTimestamp);
        });
        baseline?.ScrollRecognitionPublication?.TryComplete();
        if (baseline is not null)
        {
            shownStructure = [.. baseline.StructureSignature];
            occupied = [.. baseline.OccupiedBlocks];
            shownSize = (baseline.ImageWidth, baseline.ImageHeight);
        }
    }

    private async Task AnalyseLegacyAsync(PipelineFrame frame, CaptureSessionLease lease, long now, long[] signature,
        FrameMotionSnapshot snapshot, long frameHash)
    {
        var action = Decide(now, now, snapshot.EffectiveFrameChangeRatio(ScrollThreshold),
            snapshot.StableChangeRatioSince(ocrBaseline.BlockSignature.Span), frameHash);
        if (action == FrameChangeAction.Reuse)
        {
            freshness.TryPublishReuse(freshness.BeginRecognition(), () => { });
            return;
        }
        if (action == FrameChangeAction.WaitForSettle)
        {
            WaitForSettle();
            return;
        }

        var tracking = scene.IsFastScene && scene.SubtitleAutoTrack;
        var plan = SubtitleTrackingPolicy.PlanScan(subtitle, searchBand);
        if (tracking && plan.Skip)
        {
            subtitle = SubtitleTrackingPolicy.ApplyScanResult(subtitle, plan, [], searchBand);
            return;
        }
        lastOcrTicks = now;
        var epoch = freshness.BeginRecognition();
        var texts = tracking
            ? await RecognizeRegionAsync(frame, plan.Region).ConfigureAwait(false)
            : gameAreas.Length > 0
                ? await RecognizeAreasAsync(frame).ConfigureAwait(false)
                : (await host.RecognizeAsync(frame).ConfigureAwait(false)).TextRects;
        if (tracking)
        {
            var hits = texts.Select(t => new SubtitleHit(t.Y / frame.Height, t.Height / frame.Height, t.SourceText.Length)).ToArray();
            subtitle = SubtitleTrackingPolicy.ApplyScanResult(subtitle, plan, hits, searchBand);
            texts = SubtitleTrackingPolicy.SelectHorizontalMainCluster(texts, t => t.X / frame.Width, t => (t.X + t.Width) / frame.Width);
        }
        if (SceneTemporalFilterPolicy.ShouldFilterStaleText(scene.SceneMode))
            texts = staleText.Filter(texts, frame.Width, frame.Height, DateTimeOffset.Now);
        var context = host.CreateFilterContext(frame);
        texts = await RunFiltersAsync(texts, context, pre: true).ConfigureAwait(false);
        var recognized = texts;
        if (scene.SceneMode != TranslationScenario.NormalPage)
            texts = temporal.Update(texts);
        var generation = translationGate.Observe(texts);
        // While the tracker still holds a variant back, the same frame is read again until it settles.
        var settled = texts.Select(t => t.SourceText).SequenceEqual(recognized.Select(t => t.SourceText));
        await TranslateAndShowAsync(frame, lease, epoch, generation, texts, context, frameHash, signature, settled).ConfigureAwait(false);
    }

    /// <summary>OCR of a normalised region of the frame, with the boxes moved back to frame pixels.</summary>
    private async Task<IReadOnlyList<TextRect>> RecognizeRegionAsync(PipelineFrame frame, SubtitleRegion region)
    {
        var (x, y, w, h) = PixelRect(frame, region.X, region.Y, region.Width, region.Height);
        var crop = new byte[w * h * 4];
        for (var row = 0; row < h; row++)
            frame.Pixels.AsSpan((y + row) * frame.Stride + x * 4, w * 4).CopyTo(crop.AsSpan(row * w * 4));
        var batch = await host.RecognizeAsync(new PipelineFrame(crop, w, h, w * 4)).ConfigureAwait(false);
        return [.. batch.TextRects.Select(t => t with { X = t.X + x, Y = t.Y + y })];
    }

    /// <summary>OCR of the game's dialogue areas alone, one after the other, so that only what the frame hash watches is shown.</summary>
    private async Task<IReadOnlyList<TextRect>> RecognizeAreasAsync(PipelineFrame frame)
    {
        var texts = new List<TextRect>();
        foreach (var area in gameAreas)
            texts.AddRange(await RecognizeRegionAsync(frame, area).ConfigureAwait(false));
        return texts;
    }

    /// <summary>The legacy translation: carry-forward, cache, rejected fallbacks, then the translator for the rest.</summary>
    private async Task TranslateAndShowAsync(PipelineFrame frame, CaptureSessionLease lease, long epoch, long generation,
        IReadOnlyList<TextRect> texts, FilterContext context, long frameHash, long[] signature, bool settled,
        IReadOnlyList<SentenceReflowTranslationPlan>? groups = null)
    {
        if (!LicenseAllows())
            return;
        if (groups is not null)
            texts = await ReflowGroupsAsync(texts, groups).ConfigureAwait(false);
        var language = target.Language;
        var threshold = CacheMatchPolicy.ResolveSceneThreshold(scene.IsFastScene, FastSceneCacheThreshold);
        texts = TranslationFrameStabilizer.PrepareFreshRecognition(texts, [.. lastTranslated], requiresUntranslatedLayoutMatch: false,
            diagnostics.CreateCarryForwardObserver(Interlocked.Increment(ref frameSequence)));
        texts = TranslationCacheFillPolicy.Fill(texts,
            source => cache.Contains(cachePrefix + source, threshold, cachePrefix),
            source => LegacyTranslationCacheReusePolicy.TryReuseAndRewrite(cache, cachePrefix + source, source, cache.Get(cachePrefix + source),
                scene.SceneMode, language.Source, language.Target, out var guarded) ? guarded.Text : null,
            out _);
        texts = [.. texts.Select(t => t.TranslatedText is null && rejected.TryGetForApply(cachePrefix + t.SourceText, out var fallback, out _, out _)
            ? t with { TranslatedText = fallback }
            : t)];

        var pending = texts.Where(t => t.TranslatedText is null).ToArray();
        if (pending.Length > 0)
        {
            if (!onlineUi.ShouldQueueAll(pending.Select(t => cachePrefix + t.SourceText)))
            {
                texts = [.. texts.Select(t => t.TranslatedText is null ? t with { TranslatedText = t.SourceText } : t)];
            }
            else
            {
                var translations = await TranslateLegacyAsync(pending).ConfigureAwait(false);
                var byText = new Dictionary<TextRect, string>(ReferenceEqualityComparer.Instance);
                for (var i = 0; i < pending.Length; i++)
                    byText[pending[i]] = Guard(pending[i].SourceText, translations?.ElementAtOrDefault(i));
                texts = [.. texts.Select(t => byText.TryGetValue(t, out var translated) ? t with { TranslatedText = translated } : t)];
            }
        }
        if (!freshness.CanCommit(epoch) || !translationGate.CanCommit(generation))
            return;

        texts = await RunFiltersAsync(texts, context, pre: false).ConfigureAwait(false);
        var shown = await host.ConvertColorAsync(frame, texts).ConfigureAwait(false);
        var display = shown.ToArray();
        var published = await OnUiAsync(() => session.TryCommit(lease, () => freshness.TryPublishFresh(epoch, () => SetDisplay(display)))).ConfigureAwait(false);
        if (!published)
            return;
        lastTranslated = display;
        ocrBaseline.Complete(settled ? OcrRecognitionCompletion.Succeeded : OcrRecognitionCompletion.RetryRequired,
            new OcrRecognitionCandidate(frameHash, [.. signature]));
        if (!settled)
            WaitForSettle();
        shownStructure = [];
        occupied = OverlayTextBlockChangePolicy.BuildOccupiedMask(display, frame.Width, frame.Height, GridRows, GridCols);
    }

    /// <summary>
    /// The old sentence-reflow path, when the frame cannot be taken over whole: each planned group is translated as whole
    /// sentences (its units, through its cache keys) and its composed rows replace exactly its parent rows; a group whose
    /// translation or composition fails shows its source text.
    /// </summary>
    private async Task<IReadOnlyList<TextRect>> ReflowGroupsAsync(IReadOnlyList<TextRect> texts, IReadOnlyList<SentenceReflowTranslationPlan> plans)
    {
        var language = target.Language;
        foreach (var plan in plans)
        {
            var outputs = plan.CacheKeys.Select(key => cache.Contains(key) ? cache.Get(key) : null).ToArray();
            int[] missing = [.. Enumerable.Range(0, outputs.Length).Where(i => outputs[i] is null)];
            var translated = missing.Length > 0 && onlineUi.ShouldQueueAll(missing.Select(i => plan.CacheKeys[i]))
                ? await TranslateLegacyAsync(SentenceReflowGroupPlanner.CreateTranslationRequests(plan, missing)).ConfigureAwait(false)
                : [];
            for (var i = 0; i < missing.Length; i++)
                outputs[missing[i]] = translated?.ElementAtOrDefault(i);
            var guarded = outputs.Select((output, i) => TranslationOutputGuard.Guard(plan.Units[i], output ?? string.Empty,
                scene.SceneMode, language.Source, language.Target)).ToArray();
            var accepted = guarded.All(g => g.CanCache);
            if (accepted)
                cache.AddRange(plan.CacheKeys.Zip(guarded, (key, g) => (key, g.Text!)));
            IReadOnlyList<TextRect> rows;
            if (!accepted
                || !SentenceReflowGroupPlanner.TryComposeDisplay(plan, [.. guarded.Select(g => g.Text!)], 1.0, measurer!, out rows))
                rows = SentenceReflowDisplayCommitPolicy.CreateOriginalTextFallbackReplacements(plan.Binding);
            if (SentenceReflowDisplayCommitPolicy.TryReplaceParents(texts, plan.Binding.DisplayParents, rows, out var next))
                texts = next;
        }
        return texts;
    }

    /// <summary>Translates the pending texts; null when the translation failed and the source text is shown.</summary>
    private async Task<string?[]?> TranslateLegacyAsync(TextInfo[] pending)
    {
        try
        {
            var outcome = await OnlineTranslationInvoker.TranslateAsync(translator, [.. pending]).ConfigureAwait(false);
            await HandleOnlineOutcomeAsync(outcome.TerminalResult, pending).ConfigureAwait(false);
            return outcome.Translations;
        }
        catch (Exception error) when (OnlineTranslationTerminalMetadata.TryGet(error, out var terminal) && terminal is not null)
        {
            await HandleOnlineOutcomeAsync(terminal, pending).ConfigureAwait(false);
            return null;
        }
        catch (Exception error) when (OnlineTranslationFailurePolicy.CanRecoverLegacyProviderFailure(error, translator.Name, TranslatorGovernsNetwork))
        {
            logger.LogWarning(error, "翻译失败，显示原文");
            return null;
        }
    }

    /// <summary>Guards one translation; a rejected one shows the source and is kept as a fallback until its retry time.</summary>
    private string Guard(string source, string? translated)
    {
        var language = target.Language;
        var key = cachePrefix + source;
        if (string.IsNullOrWhiteSpace(translated))
            return source;
        var guarded = TranslationOutputGuard.Guard(source, translated, scene.SceneMode, language.Source, language.Target);
        TranslationQualityDiag.Write(scene.SceneMode, source, translated, guarded.Text, false, guarded.Reason);
        if (guarded.CanCache)
        {
            cache.AddRange([(key, guarded.Text)]);
            rejected.Remove(key);
        }
        else
        {
            rejected.SetRejected(key, guarded.Text);
        }
        return guarded.Text;
    }

    /// <summary>The online outcome of a translation: recovery plan, UI state, notice, message and retry timer.</summary>
    private async Task HandleOnlineOutcomeAsync(OnlineTranslationTerminalResult? terminal, IReadOnlyList<TextInfo> texts)
    {
        if (terminal is null)
            return;
        var source = string.Join("\n", texts.Select(t => t.SourceText));
        OnlineTranslationRecoveryPlan? plan = null;
        if (terminal.Terminal == OnlineTranslationTerminal.Success)
            recovery.ClearRecoveryState(terminal.Engine);
        else
            plan = recovery.RecordFailure(terminal, terminal.RequestId);
        var decision = onlineUi.CompleteFailure(cachePrefix + source, source, string.Empty, terminal, plan);
        if (decision.Notice != Notice)
        {
            Notice = decision.Notice;
            await OnUiAsync(() => { DisplayChanged?.Invoke(this, EventArgs.Empty); return true; }).ConfigureAwait(false);
        }
        if (plan is { ShouldRetry: true, RetryAtUtc: { } at })
        {
            // A translator that compensates itself (retries, circuit breaker) gets no desktop retry and no held queue.
            if (!TranslationRetryOwnershipPolicy.ShouldRetryAtDesktopBoundary(TranslatorGovernsNetwork))
                onlineUi.PrepareRetry();
            else
                lock (retryTimers)
                    retryTimers.Add(TimeProvider.System.CreateTimer(_ =>
                    {
                        if (recovery.TryClaimRetry(plan.Value))
                        {
                            onlineUi.PrepareRetry();
                            _ = RequestAnalysisAsync(rerunWhenRunning: true);
                        }
                    }, null, at - DateTimeOffset.UtcNow > TimeSpan.Zero ? at - DateTimeOffset.UtcNow : TimeSpan.Zero, Timeout.InfiniteTimeSpan));
        }
        if (!decision.ShowMessage)
            return;
        var choice = await host.ShowAlertAsync(OnlineTranslationUiState.ActionRequiredTitle, decision.Message!,
            decision.PrimaryButtonText, decision.SecondaryButtonText, decision.CloseButtonText).ConfigureAwait(false);
        if (choice == PipelineAlertChoice.OpenSettings)
            await host.OpenSettingsAsync().ConfigureAwait(false);
        if (choice is PipelineAlertChoice.Retry or PipelineAlertChoice.OpenSettings)
        {
            recovery.ClearRecoveryState(terminal.Engine);
            onlineUi.PrepareRetry();
            ocrBaseline.Reset();
            WaitForSettle();
        }
    }

    /// <summary>Whether the translator governs its own network requests (retries, circuit breaker).</summary>
    private bool TranslatorGovernsNetwork => translator is IOnlineTranslationGovernanceSource { IsNetworkGovernanceEnabled: true };

    /// <summary>The licence check before translating; a blown fuse stops the pipeline.</summary>
    private bool LicenseAllows()
    {
        var verdict = checkLicense();
        if (verdict == TranslationLicenseVerdict.Stopped)
        {
            Stop();
            Stopped?.Invoke(this, EventArgs.Empty);
        }
        return verdict == TranslationLicenseVerdict.Allowed;
    }

    /// <summary>The filters in ascending Priority, each reading the stream of the one before.</summary>
    private async Task<IReadOnlyList<TextRect>> RunFiltersAsync(IEnumerable<TextRect> texts, FilterContext context, bool pre)
    {
        var stream = texts.ToAsyncEnumerable();
        foreach (var filter in filters)
            stream = pre ? filter.ExecutePreTranslate(stream, context) : filter.ExecutePostTranslate(stream, context);
        return await stream.ToArrayAsync().ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<TextRect>> PostProcessAsync(PipelineFrame frame, IReadOnlyList<TextRect> texts)
    {
        var filtered = await RunFiltersAsync(texts, host.CreateFilterContext(frame), pre: false).ConfigureAwait(false);
        return [.. await host.ConvertColorAsync(frame, filtered).ConfigureAwait(false)];
    }

    private void SetDisplay(IReadOnlyList<TextRect> texts)
    {
        DisplayTexts = texts;
        DisplayChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Runs <paramref name="apply"/> on the UI context (inline without one) and returns its result.</summary>
    private Task<bool> OnUiAsync(Func<bool> apply)
    {
        if (ui is null || SynchronizationContext.Current == ui)
            return Task.FromResult(apply());
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ui.Post(_ =>
        {
            try { done.SetResult(apply()); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        return done.Task;
    }

    /// <summary>Per grid block, a hash of sampled pixels: any visible change in the block changes it.</summary>
    private static long[] BlockSignature(PipelineFrame frame)
    {
        var signature = new long[GridRows * GridCols];
        for (var block = 0; block < signature.Length; block++)
        {
            var (x, y, w, h) = BlockRect(frame, block);
            var hash = unchecked((long)14695981039346656037);
            for (var row = y; row < y + h; row += 2)
            {
                for (var col = x; col < x + w; col += 2)
                {
                    hash = unchecked((hash ^ BitConverter.ToInt32(frame.Pixels, row * frame.Stride + col * 4)) * 1099511628211);
                }
            }
            signature[block] = hash;
        }
        return signature;
    }

    /// <summary>Per grid block, its <see cref="BlockStructureSignature"/>.</summary>
    private static long[] StructureSignature(PipelineFrame frame)
    {
        var signature = new long[GridRows * GridCols];
        for (var block = 0; block < signature.Length; block++)
        {
            var (x, y, w, h) = BlockRect(frame, block);
            signature[block] = BlockStructureSignature.ComputeBgraGrid(frame.Pixels, frame.Width, frame.Height, frame.Stride, x, y, w, h, 4);
        }
        return signature;
    }

    /// <summary>The hash the OCR baseline compares: the game's dialogue areas, the locked subtitle region, or the whole frame.</summary>
    private long FrameHash(PipelineFrame frame, long[] signature)
    {
        IReadOnlyList<SubtitleRegion> regions = gameAreas;
        if (scene.IsFastScene
            && SubtitleHashRegionPolicy.SelectHashRegion(scene.SubtitleAutoTrack, subtitle.Mode, subtitle.LockedRegion) is { } locked)
            regions = [locked];
        if (regions.Count == 0)
            return SceneHashRegionPolicy.CombineRegionHashes(signature);
        var hashes = regions.Select(region =>
        {
            var (x, y, w, h) = PixelRect(frame, region.X, region.Y, region.Width, region.Height);
            return BlockStructureSignature.ComputeBgraGrid(frame.Pixels, frame.Width, frame.Height, frame.Stride, x, y, w, h, 16);
        }).ToArray();
        return SceneHashRegionPolicy.CombineRegionHashes(hashes);
    }

    private static (int X, int Y, int Width, int Height) BlockRect(PipelineFrame frame, int block)
    {
        var (row, col) = Math.DivRem(block, GridCols);
        var x = col * frame.Width / GridCols;
        var y = row * frame.Height / GridRows;
        return (x, y, Math.Max(1, (col + 1) * frame.Width / GridCols - x), Math.Max(1, (row + 1) * frame.Height / GridRows - y));
    }

    private static (int X, int Y, int Width, int Height) PixelRect(PipelineFrame frame, double x, double y, double width, double height)
    {
        var left = Math.Clamp((int)(x * frame.Width), 0, frame.Width - 1);
        var top = Math.Clamp((int)(y * frame.Height), 0, frame.Height - 1);
        return (left, top, Math.Clamp((int)(width * frame.Width), 1, frame.Width - left), Math.Clamp((int)(height * frame.Height), 1, frame.Height - top));
    }
}
