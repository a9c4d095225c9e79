/*
 * Runs every injected detector once per distinct id, one after another, and stamps each result
 * with its elapsed milliseconds. A detector that throws becomes a non-fatal Warn row; only
 * cancellation through the caller's token stops the run and propagates. Afterwards the collected
 * ids are compared with the expected list, a single warning row naming any absent ids is added,
 * and the results are sorted into the expected order.
 */
using Microsoft.Extensions.Logging;
using TransLens.EnvCheck;

namespace TransLens.Modules.EnvCheck;

/// <summary>
/// Aggregates all registered <see cref="IEnvironmentDetector"/>s into an ordered result list.
/// Nothing is cancelled on first failure — every detector always runs.
/// </summary>
public sealed class EnvironmentCheckService : IEnvironmentCheck
{
    /// <summary>预期的检测项 id 集合（同时决定结果的显示顺序）。
    /// 冒烟校验用它确认真实会被加载的检测器都存在；若有缺失则补一条可见结果，
    /// 避免"某检测器没被发现 → 弹窗里悄悄少一条，用户看不出异常"。</summary>
    private static readonly string[] Order =
    {
        "oneocr", "tesseract", "tesseract-lang", "bergamot", "datadir", "license", "diagnostics"
    };

    /// <summary>
    /// Exposes the same id list that drives both the smoke check and the sort order.
    /// </summary>
    public static IReadOnlyList<string> ExpectedDetectorIds => Order;

    private readonly IEnumerable<IEnvironmentDetector> _detectors;
    private readonly ILogger<EnvironmentCheckService> _logger;

    public EnvironmentCheckService(
        IEnumerable<IEnvironmentDetector> detectors,
        ILogger<EnvironmentCheckService> logger)
    {
        _detectors = detectors;
        _logger = logger;
    }

    public async Task<IReadOnlyList<EnvCheckResult>> RunAllAsync(CancellationToken cancellationToken = default)
    {
        var results = new List<EnvCheckResult>();
        // 同一检测器可能被注册多次：按 Id 去重，同一 Id 只执行一次。
        var detectors = _detectors.GroupBy(d => d.Id)
                                  .Select(g => g.First()); // order within a group: first instance
        foreach (var detector in detectors)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var result = await detector.DetectAsync(cancellationToken).ConfigureAwait(false);
                sw.Stop();
                // Carry elapsed into the result payload.
                results.Add(result with { ElapsedMilliseconds = sw.ElapsedMilliseconds });
                _logger.LogInformation("环境检测器 {Id} 完成：{Elapsed}ms，状态={Status}，分类={Category}",
                    detector.Id, sw.ElapsedMilliseconds, result.Status, result.Category);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                sw.Stop();
                _logger.LogInformation("环境检测器 {Id} 已取消：{Elapsed}ms", detector.Id, sw.ElapsedMilliseconds);
                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.LogWarning(ex, "环境检测器 {Id} 抛异常（按非致命警告处理）", detector.Id);
                results.Add(new EnvCheckResult(
                    Id: detector.Id,
                    Title: detector.Id,
                    Status: EnvCheckStatus.Warn,
                    Category: EnvCheckCategory.Normal,
                    Detail: "该项检测出错。",
                    IsFatal: false)
                { ElapsedMilliseconds = sw.ElapsedMilliseconds });
            }
        }

        // Smoke check: report any expected detector that produced no result. This makes a
        // silently non-loaded detector visible as a warn row instead of just being missing.
        var collected = results.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // For example, if only datadir never reported, missing is [datadir] and one Warn row
        // listing it is added.
        var missing = Order.Where(id => !collected.Contains(id)).ToArray();
        if (missing.Length > 0)
        {
            _logger.LogWarning("环境检测冒烟校验未通过：缺少检测器 [{Missing}]（预期 {ExpectedCount} 项：{Expected}）。"
                             + "可能某检测器未被 DI 发现/注册。",
                string.Join(", ", missing), Order.Length, string.Join(", ", Order));
            results.Add(new EnvCheckResult(
                Id: "envcheck-missing",
                Title: "环境检测项缺失",
                Status: EnvCheckStatus.Warn,
                Category: EnvCheckCategory.Normal,
                Detail: $"缺少检测项：{string.Join("、", missing)}。" +
                        $"预期应有 {Order.Length} 项（OneOCR / Tesseract兜底 / Tesseract当前语言 / Bergamot / 数据目录 / 授权 / 诊断）。"
                      + "这通常表示某检测器未被正确加载，请反馈给开发者。",
                IsFatal: false));
        }
        else
        {
            _logger.LogInformation("环境检测冒烟校验通过：已收集全部 {Count} 项检测器。", Order.Length);
        }

        // Each result sorts by its index in Order; ids not in it, including envcheck-missing, get
        // int.MaxValue and sort last, and because OrderBy is stable they keep their collected
        // order. For example, license, oneocr, envcheck-missing sorts to oneocr, license,
        // envcheck-missing.
        return results.OrderBy(r => { var i = Array.IndexOf(Order, r.Id); return i < 0 ? int.MaxValue : i; }).ToList();
    }
}
