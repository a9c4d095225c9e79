using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TransLens.Modules.Reflow;

/// <summary>
/// 引擎单位能力:不可变记录,描述一个翻译引擎在 reflow / overflow 路径
/// 下处理单元时的三圈约束(<see cref="HardTokenLimit"/> / <see cref="SafeTokenTarget"/>)与合句上限,
/// 以及这台引擎在性能剖析日志中的裁判计数器身份(<see cref="TokenCounter"/>)。能力只有一个派发点:
/// 由引擎自己拥有,构造时声明,派发时查询,绝不靠引擎名 <c>switch</c>;引擎自身终端闸门
/// (Bergamot 单句、在线单批)不依赖它且不受它影响。
/// </summary>
public sealed record EngineUnitCapability
{
    /// <summary>
    /// 创建引擎单位能力并验证三圈构造不变量:<c>hardTokenLimit &gt; 0</c>、
    /// <c>0 &lt; safeTokenTarget &lt; hardTokenLimit</c>、<c>maxSentencesPerUnit &gt; 0</c>、
    /// <c>tokenCounter</c> 非空;任何违例即抛出相应异常。
    /// </summary>
    /// <param name="hardTokenLimit">硬限制上界(Bergamot 128 / 在线 2147483646);必须 &gt; 0。</param>
    /// <param name="safeTokenTarget">安全目标;必须满足 0 &lt; 安全目标 &lt; 硬限制。</param>
    /// <param name="maxSentencesPerUnit">一个单元最多合并的句数;必须 &gt; 0。Bergamot 保留 2 句。</param>
    /// <param name="tokenCounter">
    /// 这台引擎在性能剖析日志里暴露给裁判的精确计数器身份;Bergamot 注入真实 SentencePiece 子词计数器,
    /// 在线引擎(在线单批模式)注入字符近似计数器。
    /// </param>
    public EngineUnitCapability(
        int hardTokenLimit,
        int safeTokenTarget,
        int maxSentencesPerUnit,
        ITranslationTokenCounter tokenCounter)
    {
        // Every branch throws before anything is assigned, so an instance always satisfies 0 <
        // safe < hard and has a positive sentence cap.
        if (hardTokenLimit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(hardTokenLimit), hardTokenLimit, "硬词元上限必须为正。");
        }

        if (safeTokenTarget <= 0 || safeTokenTarget >= hardTokenLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(safeTokenTarget), safeTokenTarget, "必须满足 0 < 安全目标 < 硬限制。");
        }

        if (maxSentencesPerUnit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSentencesPerUnit), maxSentencesPerUnit, "合句数必须为正。");
        }

        HardTokenLimit = hardTokenLimit;
        SafeTokenTarget = safeTokenTarget;
        MaxSentencesPerUnit = maxSentencesPerUnit;
        TokenCounter = tokenCounter ?? throw new ArgumentNullException(nameof(tokenCounter));
    }

    /// <summary>单批翻译引擎硬上限(词元)。</summary>
    public int HardTokenLimit { get; }

    /// <summary>安全目标上界(词元)。</summary>
    public int SafeTokenTarget { get; }

    /// <summary>一个单元内最多合并的句数。Bergamot 保留 2 句。</summary>
    public int MaxSentencesPerUnit { get; }

    /// <summary>
    /// 这台引擎在性能剖析日志里暴露给裁判的精确计数器身份。Bergamot 注入真实 SentencePiece 子词计数器,
    /// 在线引擎(在线单批模式)注入字符近似计数器。
    /// </summary>
    public ITranslationTokenCounter TokenCounter { get; }

    /// <summary>
    /// 供 Bergamot 注入:约定形状 = <c>硬限制 128 / 安全 104 / 合句数 2</c>。
    /// </summary>
    public static EngineUnitCapability CreateBergamot(ITranslationTokenCounter realCounter) => new(
        hardTokenLimit: 128,
        safeTokenTarget: 104,
        maxSentencesPerUnit: 2,
        tokenCounter: realCounter);

    /// <summary>供在线单批模式注入:硬限制用 <c>int.MaxValue - 1</c>,合句数默认 2。</summary>
    /// <param name="safeTarget">安全目标(词元),默认 1600。</param>
    public static EngineUnitCapability CreateOnline(int safeTarget = 1600, int maxSentences = 2) => new(
        hardTokenLimit: int.MaxValue - 1,
        safeTokenTarget: safeTarget,
        maxSentencesPerUnit: maxSentences,
        tokenCounter: CharacterApproxTokenCounter.Instance);
}

/// <summary>
/// 引擎单位能力的 per-name 注册处。未注册引擎名返回 false,派发点据此按零能力处理。
/// </summary>
public static class EngineUnitCapabilityRegistry
{
    /// <summary>引擎名 / 能力 per-name 注册表;引擎名不区分大小写,同名注册为覆盖写。</summary>
    private static readonly ConcurrentDictionary<string, EngineUnitCapability> registry =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 把 <paramref name="capability"/> 登记到 <paramref name="engineName"/> 下,相同名称覆盖写(支持运行期
    /// 引擎刷新重新注册);引擎名不区分大小写。
    /// </summary>
    /// <param name="engineName">引擎名(如 <c>Bergamot</c> / <c>Opus</c>)。</param>
    /// <param name="capability">这台引擎在 reflow / overflow 路径下的能力声明。</param>
    public static void Register(string engineName, EngineUnitCapability capability)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(engineName);
        ArgumentNullException.ThrowIfNull(capability);

        registry[engineName] = capability;
    }

    /// <summary>
    /// 按引擎名查询能力;未注册(或空引擎名,或 null)返回 false,调用点据此按零能力路径处理。
    /// </summary>
    /// <param name="engineName">引擎名。</param>
    /// <param name="capability">命中时给出已注册的能力;未命中保持默认值。</param>
    public static bool TryResolve(string engineName, out EngineUnitCapability? capability)
    {
        capability = null;
        // Null and empty names return false without reaching the dictionary, which would throw on
        // a null key.
        return engineName is { Length: > 0 } && registry.TryGetValue(engineName, out capability);
    }

    /// <summary>
    /// 清空注册表;仅供测试在测试隔离点使用。
    /// </summary>
    internal static void ClearForTest() => registry.Clear();
}

/// <summary>
/// 按引擎单位能力把文本切成翻译单元:先分句,再在安全目标与合句上限内合并相邻句;
/// 超出安全目标的单句交给预切分器;任一单元超过硬限制即整体失败。
/// </summary>
public static class TranslationUnitBuilder
{
    /// <summary>尝试把 <paramref name="text"/> 构建成翻译单元。</summary>
    /// <param name="text">要切分的全文;空文本给出零个单元并返回 true。</param>
    /// <param name="capability">目标引擎的单位能力。</param>
    /// <param name="units">成功时的翻译单元;失败时为空。</param>
    /// <returns>保护区扫描、预切分与硬限制检查全部通过时返回 true。</returns>
    public static bool TryBuild(string text, EngineUnitCapability capability, out IReadOnlyList<string> units)
    {
        ArgumentNullException.ThrowIfNull(capability);

        units = [];
        var result = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        // A failed protected-region scan fails the whole build, so no unit is produced from text
        // that could not be scanned.
        if (!ProtectedRegionScanner.TryScan(text, out var protectedRegions))
        {
            return false;
        }

        ITranslationTokenCounter counter = capability.TokenCounter;
        string pending = string.Empty;
        int pendingSentences = 0;

        void FlushPending()
        {
            if (pendingSentences > 0)
            {
                result.Add(pending);
                pending = string.Empty;
                pendingSentences = 0;
            }
        }

        foreach (var span in SentenceSegmenter.Segment(text, protectedRegions))
        {
            string sentence = span.Slice(text);
            // A single sentence over the safe target is never merged, so merging only ever
            // combines sentences that each fit on their own.
            if (counter.CountTokens(sentence) > capability.SafeTokenTarget)
            {
                // 单句已超出安全目标:先交出积攒的单元,再把这一句预切分。
                FlushPending();
                // Regions are re-based to the sentence slice, so the presplitter sees offsets
                // relative to its own string.
                var sentenceRegions = ProtectedRegionScanner.SliceRegions(protectedRegions, span.Start, span.Length);
                if (!SentencePresplitter.TrySplit(sentence, capability, sentenceRegions, out var pieces))
                {
                    return false;
                }

                result.AddRange(pieces);
            }
            else if (pendingSentences > 0
                && pendingSentences < capability.MaxSentencesPerUnit
                && counter.CountTokens(pending + sentence) <= capability.SafeTokenTarget)
            {
                pending += sentence;
                pendingSentences++;
            }
            else
            {
                FlushPending();
                pending = sentence;
                pendingSentences = 1;
            }
        }

        // Without this final flush the last pending unit would be lost.
        FlushPending();

        foreach (string unit in result)
        {
            // Any unit over the hard limit, including presplit pieces, fails the build and leaves
            // units empty rather than returning a partial list.
            if (counter.CountTokens(unit) > capability.HardTokenLimit)
            {
                return false;
            }
        }

        units = result;
        return true;
    }
}
