/*
 * Chooses, for each scheme-and-authority key, whether outgoing requests connect directly or
 * through the system proxy, and serves that choice to SharedRoutedClient through the IWebProxy
 * members. EnsureRouteAsync fills a static cache: loopback and system-bypassed hosts are marked
 * Direct at once, and other hosts get one shared probe session that races a direct HEAD against a
 * proxied HEAD. A reachable direct path wins. If neither path answers, no route is stored, so the
 * next call probes again. RouteSync guards every check-then-write across RouteCache and
 * ProbesInFlight, and Invalidate drops both entries so that a stale probe cannot publish.
 */
using System.Collections.Concurrent;
using System.Net;

namespace TransLens.Plugin.LLMPlugin;

internal sealed class LLMEndpointRouter : IWebProxy
{
    const int DefaultProbeMilliseconds = 1500;

    /// <summary>
    /// Static, so every router instance shares it; host case does not matter, and a key with no
    /// entry resolves to Unknown, which GetProxy treats like the system proxy.
    /// </summary>
    static readonly ConcurrentDictionary<string, LLMEndpointRoute> RouteCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds at most one session per key; the Lazy ensures that concurrent callers build only one
    /// ProbeSession even if GetOrAdd runs its factory twice.
    /// </summary>
    static readonly ConcurrentDictionary<string, Lazy<ProbeSession>> ProbesInFlight = new(StringComparer.OrdinalIgnoreCase);
    static readonly object RouteSync = new();

    /// <summary>
    /// Requests sent through this client are routed by GetProxy and IsBypassed below, so they
    /// follow whatever RouteCache holds when each request is sent.
    /// </summary>
    internal static HttpClient SharedRoutedClient { get; } = new(new SocketsHttpHandler
    {
        UseProxy = true,
        Proxy = new LLMEndpointRouter()
    });

    static readonly Lazy<HttpClient> DirectProbeClient = new(() => CreateProbeClient(useProxy: false));
    static readonly Lazy<HttpClient> ProxyProbeClient = new(() => CreateProbeClient(useProxy: true));
    /// <summary>
    /// The bool argument selects the proxied path; tests can swap this delegate, and
    /// ResetForTesting restores the default.
    /// </summary>
    static Func<bool, Uri, CancellationToken, Task<bool>> ReachabilityProbe { get; set; } = DefaultReachabilityProbeAsync;

    readonly IWebProxy systemProxy;

    public LLMEndpointRouter() : this(HttpClient.DefaultProxy) { }

    internal LLMEndpointRouter(IWebProxy systemProxy)
    {
        ArgumentNullException.ThrowIfNull(systemProxy);
        this.systemProxy = systemProxy;
    }

    public ICredentials? Credentials
    {
        get => systemProxy.Credentials;
        set => systemProxy.Credentials = value;
    }

    public Uri? GetProxy(Uri destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // A Direct route returns null so the handler connects directly; both Unknown and
        // SystemProxy defer to the system proxy.
        return Resolve(destination) == LLMEndpointRoute.Direct ? null : systemProxy.GetProxy(destination);
    }

    public bool IsBypassed(Uri host)
    {
        ArgumentNullException.ThrowIfNull(host);
        return Resolve(host) == LLMEndpointRoute.Direct || systemProxy.IsBypassed(host);
    }

    static LLMEndpointRoute Resolve(Uri destination) =>
        RouteCache.TryGetValue(GetRouteKey(destination), out var route) ? route : LLMEndpointRoute.Unknown;

    public static Task EnsureRouteAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var key = GetRouteKey(endpoint);
        var bypassed = endpoint.IsLoopback || IsBypassedBySystemProxy(endpoint);

        Lazy<ProbeSession> lazySession;
        lock (RouteSync)
        {
            // A cached route, whether it came from a probe or a bypass, ends the call without
            // probing.
            if (RouteCache.ContainsKey(key)) return Task.CompletedTask;
            if (bypassed)
            {
                RouteCache[key] = LLMEndpointRoute.Direct;
                return Task.CompletedTask;
            }
            lazySession = ProbesInFlight.GetOrAdd(
                key,
                _ => new Lazy<ProbeSession>(
                    () => new ProbeSession(GetProbeMilliseconds()),
                    LazyThreadSafetyMode.ExecutionAndPublication));
        }

        // Reading Value constructs the session outside the lock, and its timeout starts counting
        // from here.
        var session = lazySession.Value;
        session.EnsureStarted(() => ProbeAsync(endpoint, key, session));
        // The caller's token cancels only this wait; the shared probe keeps running for other
        // callers.
        return session.Completion.WaitAsync(cancellationToken);
    }

    public static void Invalidate(Uri? endpoint)
    {
        if (endpoint is null) return;
        var key = GetRouteKey(endpoint);
        Lazy<ProbeSession>? lazySession;
        lock (RouteSync)
        {
            RouteCache.TryRemove(key, out _);
            ProbesInFlight.TryRemove(key, out lazySession);
        }
        // Value is checked first so that invalidating a key never constructs a session just to
        // cancel it.
        if (lazySession is { IsValueCreated: true }) lazySession.Value.Cancel();
    }

    internal static void SetRouteForTesting(Uri endpoint, LLMEndpointRoute route) =>
        RouteCache[GetRouteKey(endpoint)] = route;

    internal static LLMEndpointRoute GetRouteForTesting(Uri endpoint) => Resolve(endpoint);

    internal static void ResetForTesting()
    {
        lock (RouteSync)
        {
            RouteCache.Clear();
            ProbesInFlight.Clear();
        }
        ReachabilityProbe = DefaultReachabilityProbeAsync;
        AfterIdentityCheckForTesting = null;
    }

    internal static Action<string>? AfterIdentityCheckForTesting { get; set; }

    internal static void SetReachabilityProbeForTesting(
        Func<bool, Uri, CancellationToken, Task<bool>>? probe) =>
        ReachabilityProbe = probe ?? DefaultReachabilityProbeAsync;

    static string GetRouteKey(Uri endpoint) => endpoint.GetLeftPart(UriPartial.Authority);

    static bool IsBypassedBySystemProxy(Uri endpoint)
    {
        try
        {
            return HttpClient.DefaultProxy.IsBypassed(endpoint);
        }
        catch (PlatformNotSupportedException)
        {
            // Platforms without proxy support are treated as not bypassed, so those hosts are
            // probed.
            return false;
        }
    }

    sealed class ProbeSession : IDisposable
    {
        readonly CancellationTokenSource cancellation;
        /// <summary>
        /// Continuations run asynchronously so that awaiting callers do not resume inside
        /// TrySetResult on the probe's thread.
        /// </summary>
        readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        int started;
        int disposed;

        public ProbeSession(int timeoutMilliseconds)
        {
            cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMilliseconds));
        }

        public CancellationToken Token => cancellation.Token;
        public Task Completion => completion.Task;

        public void EnsureStarted(Func<Task> run)
        {
            // Only the first caller starts the probe; later callers just await Completion.
            if (Interlocked.Exchange(ref started, 1) != 0) return;
            _ = RunAsync(run);
        }

        /// <summary>
        /// Records the probe's success or exception into completion, so the discarded task never
        /// loses an error.
        /// </summary>
        async Task RunAsync(Func<Task> run)
        {
            try
            {
                await run().ConfigureAwait(false);
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }

        public void Cancel()
        {
            // Invalidate may cancel after ProbeAsync has disposed the source; that case is
            // ignored.
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) cancellation.Dispose();
        }
    }

    static async Task ProbeAsync(Uri endpoint, string key, ProbeSession session)
    {
        try
        {
            await RunProbeAsync(endpoint, key, session).ConfigureAwait(false);
        }
        finally
        {
            // The session is disposed once the probe ends, but it stays in ProbesInFlight until
            // Invalidate or RetireSession removes it.
            session.Dispose();
        }
    }

    static async Task RunProbeAsync(Uri endpoint, string key, ProbeSession session)
    {
        var probeTarget = new Uri(GetRouteKey(endpoint) + "/");
        var probeCancellation = session.Token;
        // Both probes read the delegate once, so a concurrent swap cannot mix the two
        // implementations.
        var probe = ReachabilityProbe;
        var directProbe = probe(false, probeTarget, probeCancellation);
        var proxyProbe = probe(true, probeTarget, probeCancellation);
        var directReachable = await directProbe.ConfigureAwait(false);
        // Once direct succeeds, cancelling the shared token cuts the proxy probe short; it then
        // reports false, and the code still awaits it before deciding.
        if (directReachable) session.Cancel();
        var proxyReachable = await proxyProbe.ConfigureAwait(false);

        // Direct wins over proxy. If both fail, for example because the session timeout cancelled
        // them, nothing is cached and the key is freed for a fresh probe.
        if (directReachable) PublishRoute(key, session, LLMEndpointRoute.Direct);
        else if (proxyReachable) PublishRoute(key, session, LLMEndpointRoute.SystemProxy);
        else RetireSession(key, session);
    }

    static void PublishRoute(string key, ProbeSession session, LLMEndpointRoute route)
    {
        lock (RouteSync)
        {
            // A session that Invalidate replaced or removed finds itself no longer current, so its
            // result is dropped.
            if (IsCurrentSessionLocked(key, session))
            {
                AfterIdentityCheckForTesting?.Invoke(key);
                RouteCache[key] = route;
            }
        }
    }

    static void RetireSession(string key, ProbeSession session)
    {
        lock (RouteSync)
        {
            if (ProbesInFlight.TryGetValue(key, out var current) && current.IsValueCreated && ReferenceEquals(current.Value, session))
            {
                // The key-value overload removes the entry only if it still holds this exact Lazy.
                ProbesInFlight.TryRemove(new KeyValuePair<string, Lazy<ProbeSession>>(key, current));
            }
        }
    }

    /// <summary>
    /// Callers must hold RouteSync, so the dictionary entry cannot change between this check and
    /// their write.
    /// </summary>
    static bool IsCurrentSessionLocked(string key, ProbeSession session) =>
        ProbesInFlight.TryGetValue(key, out var current)
        && current.IsValueCreated
        && ReferenceEquals(current.Value, session);

    static Task<bool> DefaultReachabilityProbeAsync(bool useProxy, Uri target, CancellationToken cancellationToken) =>
        TryReachAsync(useProxy ? ProxyProbeClient.Value : DirectProbeClient.Value, target, cancellationToken);

    static async Task<bool> TryReachAsync(
        HttpClient client,
        Uri target,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, target);
            using var response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // Any response headers count as reachable, even an error status, because only the path
            // is being tested.
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or InvalidOperationException)
        {
            return false;
        }
    }

    static int GetProbeMilliseconds()
    {
        var value = Environment.GetEnvironmentVariable("TRANSLENS_NET_ROUTE_PROBE_MS");
        // Values outside 1 to 30000 or non-numbers fall back to the default, e.g. "0" or "abc"
        // gives 1500 and "5000" gives 5000.
        return int.TryParse(value, out var milliseconds) && milliseconds is > 0 and <= 30000
            ? milliseconds
            : DefaultProbeMilliseconds;
    }

    static HttpClient CreateProbeClient(bool useProxy)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = useProxy,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromMilliseconds(GetProbeMilliseconds())
        };
        if (useProxy) handler.Proxy = HttpClient.DefaultProxy;
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(GetProbeMilliseconds())
        };
    }
}
