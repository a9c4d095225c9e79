/*
 * Holds the process-wide licence state in a singleton, with cached state, status, snapshot and
 * base URL. Evaluate loads the stored state, computes the status and, when the status is usable,
 * builds a runtime snapshot; Status and CurrentIdentityCode trigger it once, lazily, through
 * EnsureEvaluated. Activate, refresh and transfer each compute the machine fingerprint, call the
 * server through a fresh LicenseApiClient, and pass the reply through
 * LicenseActivation.FromApiResult to Complete, which saves any new state and re-evaluates.
 * RuntimeCheck and IntegrityCheckStartup feed their verdicts into the shared TamperGuard.
 */
using System;
using TransLens.Properties;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TransLens.Licensing;

/// <summary>
/// 授权的读取 / 评估 / 激活门面。
/// 状态在本进程内缓存，<see cref="Evaluate"/> 与激活类操作会刷新缓存。
/// </summary>
public sealed class LicenseService
{
    /// <summary>验签公钥（SPKI，Base64）。</summary>
    private const string PublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEktM5axVIl4v53dcUoMmdq8Lm7Rkkmn9JJ9kMAWkDeIRfcQnzM7+PrskcbB4Z0LCWmrku4lAho0EyNxoFCxKN+g==";

    private const bool ArmRuntimeGuard = true;

    /// <summary>所有请求共享，复用连接池。10s 超时。</summary>
    private static readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>全局单例。</summary>
    public static LicenseService Instance { get; } = new();

    /// <summary>
    /// Evaluate, Configure, CreateClient, CurrentSnapshot and RefreshAsync's read of state take
    /// this lock.
    /// </summary>
    private readonly object gate = new();

    private readonly TamperGuard guard = new();

    /// <remarks>由 <see cref="Evaluate"/> 在读取后回填。</remarks>
    private LicenseState? state;

    /// <remarks>最近一次评估结果。</remarks>
    private LicenseStatus status;

    /// <summary>
    /// Only Evaluate sets this flag. EnsureEvaluated reads it without the lock, so two first
    /// callers can both run Evaluate; each run reloads and recomputes in full under the lock.
    /// </summary>
    private bool evaluated;

    /// <remarks>授权服务器根 URL；为空时不联网。</remarks>
    private string? apiBaseUrl;

    private LicenseRuntimeSnapshot? snapshot;

    private LicenseService()
    {
    }

    /// <summary>配置授权服务器根 URL（不带尾部 <c>/</c>）。<paramref name="apiBaseUrl"/> 为空时等价于“不启用联网”。</summary>
    public void Configure(string? apiBaseUrl)
    {
        lock (gate)
        {
            this.apiBaseUrl = apiBaseUrl;
        }
    }

    /// <summary>当前许可状态（内部会确保已评估一次）。</summary>
    public LicenseStatus Status
    {
        get
        {
            EnsureEvaluated();
            return status;
        }
    }

    /// <summary>授权是否可用。</summary>
    public bool IsUsable => LicenseEvaluator.IsUsable(Status);

    internal LicenseRuntimeSnapshot? CurrentSnapshot
    {
        get
        {
            lock (gate)
            {
                return snapshot;
            }
        }
    }

    internal TamperGuard Guard => guard;

    internal CapabilityVerdict RuntimeCheck(DateTimeOffset now, long nowTicks, long fuseDelayMs)
    {
        // Verdicts other than NotLicensed or TamperSuspected leave the guard alone unless a
        // debugger is attached. The verdict is returned unchanged either way.
        var verdict = CapabilityGate.Check(CurrentSnapshot, now);
        var trip = verdict == CapabilityVerdict.NotLicensed || verdict == CapabilityVerdict.TamperSuspected;
        if (Debugger.IsAttached)
        {
            trip = true;
        }

        if (trip)
        {
            guard.Trip(nowTicks, fuseDelayMs);
        }

        return verdict;
    }

    internal IntegrityVerdict IntegrityCheckStartup()
    {
        var verdict = IntegrityGuard.CheckStartup();
        if (IntegrityChecker.IsTamper(verdict))
        {
            // The trip delay is random between 30,000 and 179,999 ms, because Random.Next excludes
            // its upper bound.
            guard.Trip(Environment.TickCount64, Random.Shared.Next(30000, 180000));
        }

        return verdict;
    }

    /// <summary>当前授权码；未激活时返回本地化的“未激活”文案。</summary>
    public string CurrentIdentityCode
    {
        get
        {
            EnsureEvaluated();
            // A state with a null or empty key falls back to the localized text even when a token
            // is present.
            return state?.Key is string s && !string.IsNullOrEmpty(s) ? s : NotActivatedText();
        }
    }

    /// <summary>
    /// 重新从存储里读取授权并评估一次，刷新本进程内的缓存状态与运行时快照。
    /// </summary>
    public LicenseStatus Evaluate()
    {
        lock (gate)
        {
            state = LicenseState.Load();
            status = LicenseEvaluator.Compute(state, PublicKeySpki, MachineFingerprint.Compute, DateTimeOffset.UtcNow);
            evaluated = true;
            // A snapshot is built only for a usable status with a non-empty token; otherwise it is
            // cleared, so CurrentSnapshot returns null after a failed evaluation. The fingerprint
            // is computed again here instead of being reused from Compute.
            snapshot = LicenseEvaluator.IsUsable(status) && state?.Token is { Length: > 0 }
                ? new LicenseRuntimeSnapshot(state.Token, PublicKeySpki, MachineFingerprint.Compute(), status, DateTimeOffset.UtcNow)
                : null;
            return status;
        }
    }

    /// <param name="key">用户粘贴的授权码；入参会先 Trim，空值直接返回 <see cref="LicenseFlowOutcome.InvalidKey"/> 不发请求。</param>
    public async System.Threading.Tasks.Task<LicenseFlowResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        var nkey = key?.Trim() ?? string.Empty;
        if (nkey.Length == 0) return new LicenseFlowResult(LicenseFlowOutcome.InvalidKey);

        var fp = MachineFingerprint.Compute();
        // An empty fingerprint stops the flow before any request is sent and is reported as
        // FingerprintUnavailable, not as a network outcome.
        if (fp.Length == 0) return new LicenseFlowResult(LicenseFlowOutcome.FingerprintUnavailable);

        var r = await CreateClient().ActivateAsync(nkey, fp, AppVersion, ct).ConfigureAwait(false);
        return Complete(LicenseActivation.FromApiResult(r, nkey, fp, PublicKeySpki, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// 主动刷新已激活用户的 token；成功后落盘并重新评估。
    /// </summary>
    public async System.Threading.Tasks.Task<LicenseFlowResult> RefreshAsync(CancellationToken ct = default)
    {
        EnsureEvaluated();
        LicenseState? current;
        lock (gate)
        {
            current = state;
        }
        // With no cached token there is nothing to refresh, so this reports InvalidKey without
        // contacting the server.
        if (current is null || string.IsNullOrEmpty(current.Token)) return new LicenseFlowResult(LicenseFlowOutcome.InvalidKey);

        var fp = MachineFingerprint.Compute();
        if (fp.Length == 0) return new LicenseFlowResult(LicenseFlowOutcome.FingerprintUnavailable);

        var r = await CreateClient().RefreshAsync(current.Token, fp, ct).ConfigureAwait(false);
        // Invalid is handled here, not in FromApiResult, so that the stored token can be cleared.
        // Other failures go through Complete and keep the old state.
        if (r.Outcome == LicenseApiOutcome.Invalid)
        {
            // 服务端已明确不再认这个授权：清掉本地 token 并重新评估。
            current.Token = string.Empty;
            current.Save();
            Evaluate();
            return new LicenseFlowResult(LicenseFlowOutcome.InvalidKey, Message: r.Message);
        }

        return Complete(LicenseActivation.FromApiResult(r, current.Key, fp, PublicKeySpki, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// 把授权码换绑到本机。失败时旧 state 保留。
    /// </summary>
    public async System.Threading.Tasks.Task<LicenseFlowResult> TransferAsync(string key, CancellationToken ct = default)
    {
        var nkey = key?.Trim() ?? string.Empty;
        if (nkey.Length == 0) return new LicenseFlowResult(LicenseFlowOutcome.InvalidKey);

        var fp = MachineFingerprint.Compute();
        if (fp.Length == 0) return new LicenseFlowResult(LicenseFlowOutcome.FingerprintUnavailable);

        var r = await CreateClient().TransferAsync(nkey, fp, ct).ConfigureAwait(false);
        return Complete(LicenseActivation.FromApiResult(r, nkey, fp, PublicKeySpki, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// 激活 / 换绑 / 刷新共用的终点逻辑：只有带回新 state 时才落盘并刷新缓存，
    /// 其他结果原样返回、旧 state 保持不变。
    /// </summary>
    private LicenseFlowResult Complete(LicenseFlowResult result)
    {
        var n = result.NewState;
        // Save must come before Evaluate, because Evaluate reloads from storage via
        // LicenseState.Load instead of using this state object.
        if (n is not null) { n.Save(); Evaluate(); }
        return result;
    }

    /// <summary>按当前配置的 baseUrl 构造一个 client。</summary>
    private LicenseApiClient CreateClient()
    {
        lock (gate)
        {
            // Building a new client per call picks up the latest Configure value while still
            // reusing the shared HttpClient.
            return new(httpClient, apiBaseUrl);
        }
    }

    /// <summary>当前程序集的版本（前三段），随激活请求上报；读不到时退回 0.0.0。</summary>
    private static string AppVersion
        => typeof(LicenseService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private void EnsureEvaluated()
    {
        if (!evaluated)
        {
            Evaluate();
        }
    }

    private static string NotActivatedText()
        => Resources.ResourceManager.GetString("NotActivated", CultureInfo.CurrentUICulture) ?? "未激活";
}
