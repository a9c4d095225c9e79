/*
 * Sends licence requests to the licence server as JSON POSTs and turns every HTTP or network
 * result into a LicenseApiResult instead of throwing. The three public methods differ only in path
 * and body, and each goes through PostAsync. PostAsync returns NotConfigured when the constructor
 * got a blank base URL, maps status codes to outcomes, and passes a 200 to ParseSuccessAsync to
 * pull out the token. Token signatures are not checked here; callers hand the result to
 * LicenseActivation.FromApiResult. The caller supplies the HttpClient, and it is reused for every
 * call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TransLens.Licensing;

/// <summary>授权服务器对一次请求的原始结果（未做 token 验签）。</summary>
public enum LicenseApiOutcome
{
    /// <summary>HTTP 200，得到一个已签名 token。</summary>
    Success,
    /// <summary>HTTP 409：达到安装上限。</summary>
    SeatsFull,
    /// <summary>HTTP 403：授权码无效。</summary>
    Invalid,
    /// <summary>HTTP 429：请求过于频繁。</summary>
    RateLimited,
    /// <summary>无法联网（DNS/拒绝/超时）。</summary>
    NetworkError,
    /// <summary>服务端异常（其他 HTTP 状态或响应无法解析）。</summary>
    ServerError,
    /// <summary>授权服务器未配置（构造时 baseUrl 为空）。</summary>
    NotConfigured,
}

/// <summary>
/// HTTP 结果。<paramref name="Token"/> 仅在 <see cref="LicenseApiOutcome.Success"/> 时有值，
/// 调用方须再用 <see cref="LicenseToken.TryVerify"/> 验签；<paramref name="Message"/> 仅用于日志。
/// </summary>
public sealed record LicenseApiResult(LicenseApiOutcome Outcome, string? Token = null, string? Message = null)
{
    /// <summary>布尔别名。</summary>
    public bool IsSuccess => Outcome == LicenseApiOutcome.Success;
}

/// <summary>
/// 授权服务器的客户端。
/// 网络与 HTTP 错误通过 <see cref="LicenseApiResult"/> 返回而不是异常（调用方主动取消除外）。
/// </summary>
public sealed class LicenseApiClient
{
    /// <remarks>跨请求复用。</remarks>
    private readonly HttpClient http;

    /// <remarks>已 trim 尾部 <c>/</c>；null 意味着“未配置”，所有调用直接返回 <see cref="LicenseApiOutcome.NotConfigured"/>。</remarks>
    private readonly string? baseUrl;

    /// <summary>请求/响应都用的 camelCase 选项。</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <param name="http">调用方自管理的 <see cref="HttpClient"/>。</param>
    /// <param name="baseUrl">形如 <c>https://api.example.com</c>；空值禁用联网。</param>
    public LicenseApiClient(HttpClient http, string? baseUrl)
    {
        this.http = http;
        // Trimming trailing slashes lets PostAsync concatenate baseUrl with a path that starts
        // with '/'. A base ending in '/' plus "/activate" would otherwise produce "//activate".
        this.baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.TrimEnd('/');
    }

    /// <summary>激活授权码并绑定本机。</summary>
    public Task<LicenseApiResult> ActivateAsync(string key, string fingerprint, string appVersion, CancellationToken ct = default)
        => PostAsync("/activate", new { key, fingerprint, appVersion }, ct);

    /// <summary>刷新 token。</summary>
    public Task<LicenseApiResult> RefreshAsync(string token, string fingerprint, CancellationToken ct = default)
        => PostAsync("/refresh", new { token, fingerprint }, ct);

    /// <summary>把授权码换绑到本机。</summary>
    public Task<LicenseApiResult> TransferAsync(string key, string newFingerprint, CancellationToken ct = default)
        => PostAsync("/transfer", new { key, newFingerprint }, ct);

    /// <summary>统一 POST；把 HTTP/网络层全部归一到 <see cref="LicenseApiOutcome"/>。</summary>
    private async Task<LicenseApiResult> PostAsync(string path, object body, CancellationToken ct)
    {
        // This check runs before any network work, so an unconfigured client never touches the
        // HttpClient.
        if (baseUrl is null)
            return new LicenseApiResult(LicenseApiOutcome.NotConfigured);

        try
        {
            // The Web JSON defaults serialise the anonymous body's members in camelCase, so the
            // server receives key, fingerprint, appVersion and so on. The response is disposed
            // only after the switch, which includes after ParseSuccessAsync has read its body.
            using var resp = await http.PostAsJsonAsync(baseUrl + path, body, JsonOptions, ct).ConfigureAwait(false);
            // Only 200, 409, 403 and 429 get their own outcomes. Anything else, including other
            // 2xx codes, becomes ServerError with the numeric status in Message.
            return resp.StatusCode switch
            {
                HttpStatusCode.OK => await ParseSuccessAsync(resp, ct).ConfigureAwait(false),
                HttpStatusCode.Conflict => new LicenseApiResult(LicenseApiOutcome.SeatsFull),
                HttpStatusCode.Forbidden => new LicenseApiResult(LicenseApiOutcome.Invalid),
                HttpStatusCode.TooManyRequests => new LicenseApiResult(LicenseApiOutcome.RateLimited),
                _ => new LicenseApiResult(LicenseApiOutcome.ServerError, Message: $"HTTP {(int)resp.StatusCode}"),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // 调用方传入的 ct 被取消表示用户主动取消，应向外传播；HttpClient 自身超时则按网络错误返回。
            if (ct.IsCancellationRequested) throw new OperationCanceledException(null, ex, ct);
            // This is reached for connection failures and for the HttpClient's own timeout, which
            // surfaces as TaskCanceledException while the caller's token is not cancelled.
            return new LicenseApiResult(LicenseApiOutcome.NetworkError, Message: ex.Message);
        }
    }

    /// <summary>200 时把 JSON 解成 <see cref="ActivateResponse"/>；只读不验 token，验签留给 <see cref="LicenseActivation.FromApiResult"/>。</summary>
    private static async Task<LicenseApiResult> ParseSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<ActivateResponse>(JsonOptions, ct).ConfigureAwait(false);
            // A null body, as from a JSON literal null, or a blank token counts as a server fault,
            // so Success always carries a non-blank token.
            return string.IsNullOrWhiteSpace(body?.Token)
                ? new LicenseApiResult(LicenseApiOutcome.ServerError, Message: "empty token")
                : new LicenseApiResult(LicenseApiOutcome.Success, Token: body.Token);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or System.NotSupportedException)
        {
            // JsonException covers malformed or mistyped JSON; NotSupportedException covers a
            // content type that ReadFromJsonAsync cannot read.
            return new LicenseApiResult(LicenseApiOutcome.ServerError, Message: "bad json");
        }
    }

    /// <summary>
    /// Only the token property is bound; the deserialiser ignores any other fields in the response.
    /// </summary>
    private sealed record ActivateResponse(
        [property: JsonPropertyName("token")] string Token);
}
