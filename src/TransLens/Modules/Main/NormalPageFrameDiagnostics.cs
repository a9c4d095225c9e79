/*
 * Writes opt-in structured diagnostic log lines for the normal-page frame pipeline and provides
 * the hashing helpers that make those lines safe to compare offline. A static factory reads the
 * switch once and builds an instance that is either enabled or disabled. Each Log* method returns
 * at once when the instance is disabled; otherwise it sends a fixed English template to
 * TryLogInformation. Callers work out hashes beforehand with the static Compute* helpers. Two
 * kinds of hash are used: unsalted FNV-1a digests for whole lists, and SHA-256 digests with a
 * per-process salt for single texts or regions.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

using TransLens.Modules.Translate;

namespace TransLens.Modules.Main;

/// <summary>
/// 截图普通页（启用 MergeWindows）专属的诊断日志。
/// 通过环境变量 WT_WEB_FRAME_DIAG 开关；默认关闭，关闭时任何记录点都是零成本早返回。
/// 注释使用中文；日志消息固定为英文结构字段（便于离线配对比对）。
/// 日志级别使用 Information，依赖项目现有的日志级别过滤保障关闭时无额外负担。
/// 绝不输出 API Key / Authorization / Cookie / Prompt / 完整截图或渲染帧图像。
/// 原文哈希均为「会话内盐哈希」（SHA256 前 32 位），不可跨会话关联，不可逆。
/// </summary>
internal sealed class NormalPageFrameDiagnostics
{
    /// <summary>开关环境变量名。</summary>
    internal const string EnvironmentVariableName = "WT_WEB_FRAME_DIAG";

    /// <summary>进程内每次启动生成的随机盐（32 字节），哈希与原文均不可跨会话关联。</summary>
    private static readonly byte[] SessionSalt = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Never null: the constructor rejects null, so TryLogInformation can call it without checking.
    /// </summary>
    private readonly ILogger logger;
    /// <summary>
    /// Tags every line from one instance so that interleaved output from several instances can be
    /// split apart; it stays null when logging is disabled.
    /// </summary>
    private readonly string? instanceId;
    /// <summary>
    /// Standard FNV-1a 64-bit offset basis and prime; every list hash starts from the offset and
    /// multiplies by the prime after each mixed unit.
    /// </summary>
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;
    /// <summary>
    /// Timestamp of the last DECISION line written; MinValue means none has been written yet, so
    /// the first decision is always logged.
    /// </summary>
    private long lastDecisionLogTimestamp = long.MinValue;

    private NormalPageFrameDiagnostics(ILogger logger, bool isEnabled)
    {
        // Rejects a null logger at construction so the failure shows up early, not inside the try
        // block of TryLogInformation.
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        IsEnabled = isEnabled;
        // The "N" format gives 32 hex digits with no dashes; a disabled instance never pays for a
        // GUID.
        instanceId = isEnabled ? Guid.NewGuid().ToString("N") : null;
    }

    /// <summary>是否启用诊断日志。关闭时记录点应零成本早返回。</summary>
    public bool IsEnabled { get; }

    /// <summary>按环境变量 WT_WEB_FRAME_DIAG 创建诊断实例；未设置或值不识别则返回关闭实例。</summary>
    public static NormalPageFrameDiagnostics Create(ILogger logger)
    {
        // Reads the switch only at creation, so changing the variable later does not affect
        // instances that already exist.
        return Create(logger, Environment.GetEnvironmentVariable(EnvironmentVariableName));
    }

    internal static NormalPageFrameDiagnostics Create(ILogger logger, string? switchValue)
    {
        // Lets tests pass a switch value directly instead of setting the process environment.
        return new NormalPageFrameDiagnostics(logger, IsEnabledValue(switchValue));
    }

    /// <summary>开关值解析：1/true/yes/on（忽略大小写）视为开启。</summary>
    internal static bool IsEnabledValue(string? value)
    {
        // A null value or unmatched text, including padded text such as " on", fails all four
        // comparisons, so the instance is disabled.
        return string.Equals(value, "1", StringComparison.Ordinal)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>记录模块装配结果（INIT）：启用状态与能力探测。</summary>
    public void LogInitialization(
        string windowName,
        TranslationScenario scenario,
        string ocrName,
        string translatorName,
        bool featureEnabled,
        bool hasLayoutProvider,
        bool hasEngineCapability,
        bool moduleCreated)
    {
        // The same guard opens every Log* method, so a disabled instance never formats text or
        // boxes arguments.
        if (!IsEnabled)
        {
            return;
        }

        // Templates are filled by position, so the argument order must match the placeholder order
        // in the string.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=INIT Instance={Instance} Window={Window} Scene={Scene} Ocr={Ocr} Translator={Translator} FeatureEnabled={FeatureEnabled} LayoutProvider={LayoutProvider} EngineCapability={EngineCapability} ModuleCreated={ModuleCreated}",
            instanceId,
            windowName,
            scenario,
            ocrName,
            translatorName,
            featureEnabled,
            hasLayoutProvider,
            hasEngineCapability,
            moduleCreated);
    }

    /// <summary>记录计划发布（PLAN）：结构哈希 + 计数。</summary>
    public void LogPlan(
        NormalPageTakeoverStatus status,
        long revision,
        int groupCount,
        int scalarRequestCount,
        int displayRegionCount,
        string? slotsHash = null,
        string? groupsHash = null)
    {
        if (!IsEnabled)
        {
            return;
        }

        // A null hash is written as "-", so "not computed" stays distinct from a real digest.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=PLAN Instance={Instance} Status={Status} Revision={Revision} Groups={Groups} Scalars={Scalars} DisplayRegions={DisplayRegions} SlotsHash={SlotsHash} GroupsHash={GroupsHash}",
            instanceId,
            status,
            revision,
            groupCount,
            scalarRequestCount,
            displayRegionCount,
            slotsHash ?? "-",
            groupsHash ?? "-");
    }

    /// <summary>记录复用判定（DECISION）：帧变化决策结果。</summary>
    public void LogDecision(
        long sourceSequence,
        FrameChangeAction initialAction,
        FrameChangeAction finalAction,
        double rawFrameChangeRatio,
        double effectiveFrameChangeRatio,
        double sinceOcrChangeRatio,
        bool canShowReusedTexts,
        bool safeReuseAuthorized,
        long lastMotionTimestamp,
        long currentTimestamp,
        string? changedSinceOcrSummary = null)
    {
        if (!IsEnabled)
        {
            return;
        }

        // 距上一条决策日志不足 100 的记录直接丢弃，降低采样率。
        long last = Volatile.Read(ref lastDecisionLogTimestamp);
        // The check only drops a call when time has moved forward by less than 100. For example,
        // with last = 1000, current = 1050 is dropped and 1100 is logged. A timestamp that moves
        // backward skips the check, gets logged and becomes the new baseline.
        if (last != long.MinValue
            && currentTimestamp >= last
            && currentTimestamp - last < 100)
        {
            return;
        }
        // The baseline moves only when a line is actually written, so a run of closely spaced
        // dropped calls cannot push the next logged line later.
        Volatile.Write(ref lastDecisionLogTimestamp, currentTimestamp);

        // Ratios use F6 so lines are easy to compare; a missing changed-blocks summary is written
        // as "-".
        TryLogInformation(
            "WEBFRAME_DIAG Stage=DECISION Instance={Instance} SourceSequence={SourceSequence} Initial={InitialAction} Final={FinalAction} RawRatio={RawRatio:F6} EffectiveRatio={EffectiveRatio:F6} SinceOcrRatio={SinceOcrRatio:F6} CanShowReuse={CanShowReuse} SafeReuse={SafeReuse} LastMotion={LastMotion} Now={Now} ChangedSinceOcr={ChangedSinceOcr}",
            instanceId,
            sourceSequence,
            initialAction,
            finalAction,
            rawFrameChangeRatio,
            effectiveFrameChangeRatio,
            sinceOcrChangeRatio,
            canShowReusedTexts,
            safeReuseAuthorized,
            lastMotionTimestamp,
            currentTimestamp,
            changedSinceOcrSummary ?? "-");
    }

    /// <summary>记录识别阶段（RECOGNITION）：入队/完成/取消。</summary>
    public void LogRecognition(string stage, long sourceSequence, long recognitionEpoch, long elapsedMilliseconds)
    {
        if (!IsEnabled)
        {
            return;
        }

        // The state is free text from the caller and is written unchanged after the instance id.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=RECOGNITION Instance={Instance} State={State} SourceSequence={SourceSequence} RecognitionEpoch={RecognitionEpoch} ElapsedMs={ElapsedMilliseconds}",
            instanceId,
            stage,
            sourceSequence,
            recognitionEpoch,
            elapsedMilliseconds);
    }

    /// <summary>记录全屏滚动传播（SCROLL，Capture）：一帧采集即时检视。</summary>
    public void LogScrollMotion(long sourceSequence, NormalPageScrollObservation observation)
    {
        if (!IsEnabled)
        {
            return;
        }

        // The estimate and the decision are copied into locals once so that both sets of fields
        // come from the same observation.
        VerticalFrameDisplacementEstimate estimate = observation.Estimate;
        NormalPageScrollMotionDecision decision = observation.Decision;
        // Event=Capture joins per-frame displacement evidence with the decision it produced, under
        // the same Stage=SCROLL key that LogScrollState uses.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=SCROLL Instance={Instance} Event=Capture SourceSequence={SourceSequence} Kind={Kind} Dy={Dy} Confidence={Confidence:F6} BestScore={BestScore:F6} ZeroScore={ZeroScore:F6} PeakMargin={PeakMargin:F6} SupportingRegions={SupportingRegions} State={State} Hide={Hide} Invalidate={Invalidate} DeferRecognition={DeferRecognition} RecognizeLatest={RecognizeLatest} Generation={Generation}",
            instanceId,
            sourceSequence,
            estimate.Kind,
            estimate.VerticalDisplacement,
            estimate.Confidence,
            estimate.BestScore,
            estimate.ZeroScore,
            estimate.MarginOverNonZero,
            estimate.ValidRegionCount,
            decision.State,
            decision.ShouldHideOverlay,
            decision.ShouldInvalidateWork,
            decision.ShouldDeferRecognition,
            decision.ShouldRecognizeLatestFrame,
            decision.Generation);
    }

    /// <summary>记录全屏滚动状态机（SCROLL，Observe）：状态转换 + 接受信号序列。</summary>
    public void LogScrollState(long sourceSequence, NormalPageScrollMotionDecision decision)
    {
        if (!IsEnabled)
        {
            return;
        }

        // Event=Observe holds only state-machine output plus the latest accepted sequence, with no
        // displacement evidence, which separates it from Capture lines.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=SCROLL Instance={Instance} Event=Observe SourceSequence={SourceSequence} State={State} Hide={Hide} Invalidate={Invalidate} DeferRecognition={DeferRecognition} RecognizeLatest={RecognizeLatest} Generation={Generation} LatestAccepted={LatestAccepted}",
            instanceId,
            sourceSequence,
            decision.State,
            decision.ShouldHideOverlay,
            decision.ShouldInvalidateWork,
            decision.ShouldDeferRecognition,
            decision.ShouldRecognizeLatestFrame,
            decision.Generation,
            decision.LatestAcceptedFrameSequence);
    }

    /// <summary>记录计划结果（RESULT）：是否按当前计划被接受。</summary>
    public void LogResult(
        long revision,
        bool resultCreated,
        bool planStillCurrent,
        int groupResultCount,
        int scalarResultCount,
        int originalFallbackCount,
        int displayTextCount,
        bool enqueued,
        long elapsedMilliseconds)
    {
        if (!IsEnabled)
        {
            return;
        }

        // PlanCurrent next to Enqueued shows whether a result was dropped because its plan had
        // been replaced.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=RESULT Instance={Instance} Revision={Revision} ResultCreated={ResultCreated} PlanCurrent={PlanCurrent} Groups={Groups} Scalars={Scalars} OriginalFallbacks={OriginalFallbacks} DisplayTexts={DisplayTexts} Enqueued={Enqueued} ElapsedMs={ElapsedMilliseconds}",
            instanceId,
            revision,
            resultCreated,
            planStillCurrent,
            groupResultCount,
            scalarResultCount,
            originalFallbackCount,
            displayTextCount,
            enqueued,
            elapsedMilliseconds);
    }

    /// <summary>记录界面提交（UI）：提交类型与新鲜度判定。</summary>
    public void LogUi(
        long revision,
        NormalPageUiCommitKind commitKind,
        long sequence,
        bool authorized,
        bool applied,
        NormalPageFreshnessDiagnosticState freshnessState,
        bool finalized,
        bool remainsCurrent,
        int displayTextCount,
        bool clearDisplay,
        bool contentVisible,
        string? displayHash = null)
    {
        if (!IsEnabled)
        {
            return;
        }

        // A null display hash is written as "-"; Authorized, Applied and Freshness together record
        // why a commit did or did not reach the display.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=UI Instance={Instance} Revision={Revision} Kind={Kind} Sequence={Sequence} Authorized={Authorized} Applied={Applied} Freshness={Freshness} Finalized={Finalized} RemainsCurrent={RemainsCurrent} DisplayTexts={DisplayTexts} ClearDisplay={ClearDisplay} ContentVisible={ContentVisible} DisplayHash={DisplayHash}",
            instanceId,
            revision,
            commitKind,
            sequence,
            authorized,
            applied,
            freshnessState,
            finalized,
            remainsCurrent,
            displayTextCount,
            clearDisplay,
            contentVisible,
            displayHash ?? "-");
    }

    /// <summary>记录单项状态机（ITEM）：状态迁移与不可变版本标识。</summary>
    public void LogItem(
        long frameSequence,
        long planRevision,
        long recognitionEpoch,
        long translationGeneration,
        NormalPageItemStage itemStage,
        string requestGroupHash,
        string displayRegionId,
        string? sourceHash,
        string? translationHash,
        int chunkIndex,
        int itemIndex,
        NormalPageTranslationOrigin origin,
        NormalPageFreshnessDiagnosticState freshness,
        long commitSequence)
    {
        if (!IsEnabled)
        {
            return;
        }

        // Unlike most templates here, null source or translation hashes are passed through without
        // a "-" fallback.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=ITEM Instance={Instance} Frame={Frame} Revision={Revision} Epoch={Epoch} Generation={Generation} ItemStage={ItemStage} RequestGroup={RequestGroup} Region={Region} SourceHash={SourceHash} TranslationHash={TranslationHash} Chunk={Chunk} Item={Item} Origin={Origin} Freshness={Freshness} CommitSequence={CommitSequence}",
            instanceId,
            frameSequence,
            planRevision,
            recognitionEpoch,
            translationGeneration,
            itemStage,
            requestGroupHash,
            displayRegionId,
            sourceHash,
            translationHash,
            chunkIndex,
            itemIndex,
            origin,
            freshness,
            commitSequence);
    }

    /// <summary>记录分组合成时每个显示区域的原文/译文哈希（ITEM，GroupCompose）。</summary>
    public void LogCompose(
        long frameSequence,
        long planRevision,
        long recognitionEpoch,
        string requestGroupHash,
        string regionIdentityHash,
        string regionHash,
        string? sourceHash,
        string? translationHash,
        int itemIndex,
        bool translated)
    {
        if (!IsEnabled)
        {
            return;
        }

        // Shares Stage=ITEM with LogItem, but ItemStage is fixed to GroupCompose and the
        // Generation, Chunk, Origin, Freshness and CommitSequence fields are left out.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=ITEM Instance={Instance} Frame={Frame} Revision={Revision} Epoch={Epoch} ItemStage={ItemStage} RequestGroup={RequestGroup} RegionIdentity={RegionIdentity} Region={Region} SourceHash={SourceHash} TranslationHash={TranslationHash} Item={Item} Translated={Translated}",
            instanceId,
            frameSequence,
            planRevision,
            recognitionEpoch,
            NormalPageItemStage.GroupCompose,
            requestGroupHash,
            regionIdentityHash,
            regionHash,
            sourceHash,
            translationHash,
            itemIndex,
            translated);
    }

    /// <summary>记录 exact/fuzzy 命中明细（CACHE）：用于回归定位「误命中」。</summary>
    public void LogCacheMatch(
        long frameSequence,
        string? requestedSourceHash,
        string? matchedSourceHash,
        string? cachedTranslationHash,
        NormalPageTranslationOrigin origin,
        string matchKind,
        double matchScore,
        int editDistance,
        string cacheNamespaceHash)
    {
        if (!IsEnabled)
        {
            return;
        }

        // MatchKind is free text; the score uses F6 so exact and fuzzy scores are easy to compare.
        TryLogInformation(
            "WEBFRAME_DIAG Stage=CACHE Instance={Instance} Frame={Frame} RequestedSourceHash={RequestedSourceHash} MatchedSourceHash={MatchedSourceHash} CachedTranslationHash={CachedTranslationHash} MatchKind={MatchKind} MatchScore={MatchScore:F6} EditDistance={EditDistance} Origin={Origin} NamespaceHash={NamespaceHash}",
            instanceId,
            frameSequence,
            requestedSourceHash,
            matchedSourceHash,
            cachedTranslationHash,
            matchKind,
            matchScore,
            editDistance,
            origin,
            cacheNamespaceHash);
    }

    /// <summary>记录一次缓存/回退应用决策（ITEM，Cached/Rejected）。</summary>
    public void LogCacheApply(
        long frameSequence,
        long planRevision,
        long recognitionEpoch,
        long translationGeneration,
        string requestGroupHash,
        string regionHash,
        int itemIndex,
        string? sourceHash,
        string? cachedTranslationHash,
        string? appliedTranslationHash,
        string? matchedSourceHash,
        NormalPageTranslationOrigin origin,
        NormalPageGuardEvaluation guard,
        string guardReason,
        string cacheNamespaceHash)
    {
        if (!IsEnabled)
        {
            return;
        }

        // ItemStage is not passed in: it comes from the origin through IsExactOrigin. An empty
        // guard reason is written as "-".
        TryLogInformation(
            "WEBFRAME_DIAG Stage=ITEM Instance={Instance} Frame={Frame} Revision={Revision} Epoch={Epoch} Generation={Generation} ItemStage={ItemStage} RequestGroup={RequestGroup} Region={Region} Item={Item} SourceHash={SourceHash} MatchedSourceHash={MatchedSourceHash} CachedTranslationHash={CachedTranslationHash} TranslationHash={TranslationHash} Origin={Origin} Guard={Guard} GuardReason={GuardReason} NamespaceHash={NamespaceHash}",
            instanceId,
            frameSequence,
            planRevision,
            recognitionEpoch,
            translationGeneration,
            IsExactOrigin(origin) ? NormalPageItemStage.Cached : NormalPageItemStage.Rejected,
            requestGroupHash,
            regionHash,
            itemIndex,
            sourceHash,
            matchedSourceHash,
            cachedTranslationHash,
            appliedTranslationHash,
            origin,
            guard,
            guardReason.Length == 0 ? "-" : guardReason,
            cacheNamespaceHash);
    }

    /// <summary>
    /// Only the three listed origins count as exact and are logged as Cached; every other origin,
    /// including fuzzy ones, is logged as Rejected.
    /// </summary>
    private static bool IsExactOrigin(NormalPageTranslationOrigin origin) => origin switch
    {
        NormalPageTranslationOrigin.ExistingTranslation or
        NormalPageTranslationOrigin.CacheExact or
        NormalPageTranslationOrigin.RejectedFallbackExact => true,
        _ => false,
    };

    /// <summary>记录稳定缓存续帧的一次决策（CARRY）：无论是否采用，便于回归观测一帧内所有提升机会。</summary>
    public void LogCarryForward(
        long frameSequence,
        string currentSourceHash,
        string candidateSourceHash,
        string? candidateTranslationHash,
        string? appliedTranslationHash,
        string currentRegionHash,
        string candidateRegionHash,
        double overlapScore,
        int editDistance,
        bool numberTokensMatch,
        NormalPageGuardEvaluation guard,
        bool applied,
        int candidateReuseCount)
    {
        if (!IsEnabled)
        {
            return;
        }

        TryLogInformation(
            "WEBFRAME_DIAG Stage=CARRY Instance={Instance} Frame={Frame} CurrentSourceHash={CurrentSourceHash} CandidateSourceHash={CandidateSourceHash} CandidateTranslationHash={CandidateTranslationHash} TranslationHash={TranslationHash} CurrentRegionHash={CurrentRegionHash} CandidateRegionHash={CandidateRegionHash} OverlapScore={OverlapScore:F6} EditDistance={EditDistance} NumberTokensMatch={NumberTokensMatch} Guard={Guard} Applied={Applied} CandidateReuseCount={CandidateReuseCount}",
            instanceId,
            frameSequence,
            currentSourceHash,
            candidateSourceHash,
            candidateTranslationHash,
            appliedTranslationHash,
            currentRegionHash,
            candidateRegionHash,
            overlapScore,
            editDistance,
            numberTokensMatch,
            guard,
            applied,
            candidateReuseCount);
    }

    /// <summary>槽位清单哈希（FNV-1a 64 位混合），不可逆。</summary>
    public static string ComputeSlotsHash(IReadOnlyList<NormalPageDisplayRegion> regions)
    {
        // An empty list returns the offset basis itself as hex. The hash depends on order, so the
        // same regions in a different order give a different digest.
        ulong hash = FnvOffset;
        foreach (NormalPageDisplayRegion region in regions)
        {
            TextRect rect = region.Text;
            FnvMixRect(ref hash, rect);
            // The text is mixed after the quantized rectangle, so two regions with the same
            // geometry but different text still hash differently.
            FnvMixString(ref hash, rect.SourceText);
        }
        return hash.ToString("x16");
    }

    /// <summary>原文请求组清单哈希（FNV-1a 64 位混合），不可逆。</summary>
    public static string ComputeGroupsHash(IReadOnlyList<NormalPageGroupTranslationPlan> groups, int scalarCount)
    {
        ulong hash = FnvOffset;
        foreach (NormalPageGroupTranslationPlan group in groups)
        {
            FnvMixString(ref hash, group.SourceText);
            // The group identity is mixed after the text, so groups with the same text but
            // different identities give different digests.
            FnvMixString(ref hash, group.Identity.Value);
        }

        // The scalar count is mixed last, as eight bytes, so plans that differ only in scalar
        // requests still differ.
        FnvMix(ref hash, (ulong)scalarCount);
        return hash.ToString("x16");
    }

    /// <summary>显示结果清单哈希（FNV-1a 64 位混合），不可逆。</summary>
    public static string ComputeDisplayHash(IReadOnlyList<TextRect> displayTexts)
    {
        // "x16" zero-pads to 16 lowercase hex digits, so all three list hashes have a fixed width.
        ulong hash = FnvOffset;
        foreach (TextRect rect in displayTexts)
        {
            FnvMixRect(ref hash, rect);
            FnvMixString(ref hash, rect.SourceText);
            // A null translation is mixed as an empty string, so null and "" give the same digest.
            FnvMixString(ref hash, rect.TranslatedText ?? string.Empty);
        }

        return hash.ToString("x16");
    }

    /// <summary>会话内盐哈希（SHA256 前 32 位）：不可逆，且哈希与原文均不可跨会话关联。</summary>
    public static string ComputeSaltedHash(string value)
    {
        // Null input is hashed as an empty string rather than throwing.
        byte[] utf8 = Encoding.UTF8.GetBytes(value ?? string.Empty);
        // The input is the 32-byte salt followed by the UTF-8 text. The salt is static, so equal
        // texts match across instances within one process but not across process runs.
        byte[] salted = new byte[SessionSalt.Length + utf8.Length];
        Buffer.BlockCopy(SessionSalt, 0, salted, 0, SessionSalt.Length);
        Buffer.BlockCopy(utf8, 0, salted, SessionSalt.Length, utf8.Length);
        // Keeps the first 16 bytes of the SHA-256 digest and writes them as 32 lowercase hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(salted).AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>原文哈希：按复用键使用的同一归一化后加盐哈希。</summary>
    public static string ComputeSourceHash(string sourceText)
    {
        // Texts that normalize to the same value share one hash, so log lines can be matched the
        // same way the reuse logic matches texts.
        return ComputeSaltedHash(TranslationTextNormalizer.NormalizeSource(sourceText));
    }

    /// <summary>缓存条目原文身份哈希：从缓存键剥离前缀后加盐哈希。</summary>
    public static string ComputeCacheKeySourceHash(string cacheKey, string namespacePrefix)
    {
        // The prefix is removed only when it is non-empty and matches by ordinal comparison.
        // Otherwise the whole key is hashed, so the result is still a salted hash, just of the
        // unstripped key.
        string stripped = namespacePrefix.Length > 0 && cacheKey.StartsWith(namespacePrefix, StringComparison.Ordinal)
            ? cacheKey.Substring(namespacePrefix.Length)
            : cacheKey;
        return ComputeSaltedHash(stripped);
    }

    /// <summary>译文哈希：仅对译文，与原文哈希区分；缺失返回 -。</summary>
    public static string ComputeTranslationHash(string? translatedText)
    {
        // Null or empty text gives "-" without hashing. Other text is normalized as a target
        // before hashing, so it matches what the cache compares.
        return string.IsNullOrEmpty(translatedText) ? "-" : ComputeSaltedHash(TranslationTextNormalizer.NormalizeTarget(translatedText, true));
    }

    /// <summary>稳定显示区域身份哈希：显示区域键的各字段 + 出现序号。</summary>
    public static string ComputeRegionIdentityHash(NormalPageDisplayRegionIdentity identity)
    {
        NormalPageDisplayRegionKey key = identity.Key;
        // The "RI:" prefix keeps these digests apart from the "R:" region hashes. Occurrence
        // separates regions whose keys are otherwise equal. Invariant formatting keeps decimal
        // separators the same under any culture.
        return ComputeSaltedHash(FormattableString.Invariant(
            $"RI:{key.NormalizedSourceText}:{key.X}:{key.Y}:{key.Width}:{key.Height}:{key.FontSize}:{key.Angle}:{key.MultiLine}:{identity.Occurrence}"));
    }

    /// <summary>显示区域不透明标识：由量化几何套加盐哈希，禁止出现显式坐标值。</summary>
    public static string ComputeRegionHash(TextRect rect)
    {
        // Each coordinate is scaled by 10 and rounded to even before hashing, so 12.34 becomes 123
        // and 0.25 becomes 2. Jitter below about 0.05 therefore usually keeps the same hash.
        return ComputeSaltedHash(FormattableString.Invariant(
            $"R:{(long)Math.Round(rect.X * 10d)}:{(long)Math.Round(rect.Y * 10d)}:{(long)Math.Round(rect.Width * 10d)}:{(long)Math.Round(rect.Height * 10d)}"));
    }

    /// <summary>
    /// 格式化变化格子索引：将扁平索引转为 col,row 形式，并附未列出的格子数。
    /// </summary>
    public static string FormatChangedBlocks(int[] blockIndexes, int gridRows, int gridCols, double totalRatio)
    {
        // With no changed blocks the result is "none", not an empty string, so the log field is
        // never blank.
        if (blockIndexes.Length == 0)
        {
            return "none";
        }

        // When the grid size is zero or negative, the ratio cannot be converted into a block
        // count, so only the listed blocks are counted. For example, with 4×4 and ratio 0.25 the
        // total is round(4) = 4.
        int logicalTotal = gridRows * gridCols <= 0
            ? blockIndexes.Length
            : (int)Math.Round(totalRatio * gridRows * gridCols);
        // Each entry is index@column,row, with row-major order. With gridCols = 4, index 6 becomes
        // "6@2,1". Math.Max stops a zero column count from dividing by zero.
        var formatted = blockIndexes.Select(i => $"{i}@{i % Math.Max(gridCols, 1)},{i / Math.Max(gridCols, 1)}");
        string listText = string.Join(";", formatted);
        // The suffix appears only when the total is larger than the list. For example, 3 listed
        // blocks with a total of 4 gives "...(+1)".
        return logicalTotal > blockIndexes.Length
            ? $"{listText}(+{logicalTotal - blockIndexes.Length})"
            : listText;
    }

    private static void FnvMix(ref ulong hash, ulong value)
    {
        // Mixes all eight bytes of the value, lowest byte first, so a fixed-width integer always
        // adds eight FNV rounds.
        for (int shift = 0; shift < 64; shift += 8)
        {
            // Shift is applied before the mask, so each round XORs exactly one byte and then
            // multiplies by the prime, with 64-bit wraparound.
            hash = (hash ^ (value >> shift & 0xFF)) * FnvPrime;
        }
    }

    private static void FnvMixString(ref ulong hash, string value)
    {
        // The length goes in first so that boundaries between strings count: ("ab","c") and
        // ("a","bc") give different digests.
        FnvMix(ref hash, (ulong)value.Length);
        foreach (char c in value)
        {
            // The whole 16-bit UTF-16 code unit is XORed in one step rather than byte by byte, so
            // this is not byte-level FNV over the text's encoding.
            hash = (hash ^ c) * FnvPrime;
        }
    }

    private static void FnvMixRect(ref ulong hash, TextRect rect)
    {
        // 矩形乘以 10 后量化为 0.1 的整数倍。
        FnvMix(ref hash, (ulong)(long)Math.Round(rect.X * 10d));
        // Negative coordinates become large unsigned values by two's complement; the hash stays
        // deterministic.
        FnvMix(ref hash, (ulong)(long)Math.Round(rect.Y * 10d));
        FnvMix(ref hash, (ulong)(long)Math.Round(rect.Width * 10d));
        FnvMix(ref hash, (ulong)(long)Math.Round(rect.Height * 10d));
    }

    /// <summary>
    /// 构造稳定缓存续帧诊断观察器；诊断关闭时返回 null。
    /// 观察器仅持有帧序号与当前实例引用，日志中只记录哈希，不记录任何坐标或文本。
    /// </summary>
    public ICarryForwardObserver? CreateCarryForwardObserver(long frameSequence)
    {
        // Returning null when disabled lets callers skip all per-candidate hashing with a single
        // null check.
        if (!IsEnabled)
        {
            return null;
        }
        return new CarryForwardDiagnosticObserver(this, frameSequence);
    }

    /// <summary>
    /// Holds only the owning instance and the frame sequence, so each line it writes goes through
    /// the parent's enabled state and TryLogInformation.
    /// </summary>
    private sealed class CarryForwardDiagnosticObserver(NormalPageFrameDiagnostics diagnostics, long frameSequence) : ICarryForwardObserver
    {
        public void OnCandidateAdopted(
            TextRect current,
            TextRect candidate,
            string? appliedTranslatedText,
            double overlapScore,
            int editDistance,
            bool numberTokensMatch,
            int candidateReuseCount)
        {
            // Only adoptions reach this observer, so applied is always true and the guard is
            // reported as NotEvaluated. All text and geometry are reduced to salted hashes before
            // logging.
            diagnostics.LogCarryForward(
                frameSequence,
                currentSourceHash: ComputeSourceHash(current.SourceText),
                candidateSourceHash: ComputeSourceHash(candidate.SourceText),
                candidateTranslationHash: ComputeTranslationHash(candidate.TranslatedText),
                appliedTranslationHash: ComputeTranslationHash(appliedTranslatedText),
                currentRegionHash: ComputeRegionHash(current),
                candidateRegionHash: ComputeRegionHash(candidate),
                overlapScore: overlapScore,
                editDistance: editDistance,
                numberTokensMatch: numberTokensMatch,
                guard: NormalPageGuardEvaluation.NotEvaluated,
                applied: true,
                candidateReuseCount: candidateReuseCount);
        }
    }

    /// <summary>
    /// Every Log* method goes through this method, so it is the only place that calls the logger.
    /// </summary>
    private void TryLogInformation(string message, params object?[] arguments)
    {
        try
        {
            // Any exception from the logger, such as a template and argument mismatch or a failing
            // sink, is caught here and never reaches the caller.
            logger.LogInformation(message, arguments);
        }
        catch (Exception)
        {
            // 诊断日志绝不影响翻译生命周期。
        }
    }
}
