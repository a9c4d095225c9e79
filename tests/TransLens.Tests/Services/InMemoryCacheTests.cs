/*
 * The translation cache as the app resolves it (ICacheModule over scoped options): exact entries,
 * fuzzy hits within the threshold, and the rules that keep a fuzzy hit from standing in for
 * different text (numbers, growing text, namespaces, exact-only); and the fallback kept for a
 * rejected translation until its retry time.
 */
using Microsoft.Extensions.DependencyInjection;
using TransLens.Modules;
using TransLens.Modules.Cache;

namespace TransLens.Tests.Services;

public class InMemoryCacheTests
{
    /// <summary>
    /// Registered like the app: CacheParam is left at its defaults (a fuzzy threshold of 0.9, going
    /// by the tests below), and the cache is scoped, so it is resolved from a scope.
    /// </summary>
    private static ICacheModule NewCache()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<CacheParam>(_ => { });
        services.AddScoped<ICacheModule, InMemoryCache>();
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<ICacheModule>();
    }

    [Fact]
    public void ExactEntryIsFoundAndLaterPairReplacesIt()
    {
        var cache = NewCache();
        // The same source appears twice in one call, and the later pair replaces the earlier one.
        cache.AddRange([("Open the door", "开门"), ("Open the door", "打开门")]);

        Assert.True(cache.Contains("Open the door"));
        Assert.Equal("打开门", cache.Get("Open the door"));
        Assert.False(cache.Contains("Close the window"));
        // A miss returns an empty string, not null.
        Assert.Equal(string.Empty, cache.Get("Close the window"));
    }

    [Fact]
    public void NearSourceWithinDefaultThresholdReusesTheTranslation()
    {
        var cache = NewCache();
        cache.AddRange([("The quick brown fox", "敏捷的棕色狐狸")]);

        // One edit in 19 characters scores about 0.95, above the default 0.9.
        Assert.True(cache.Contains("The quick brown fix"));
        Assert.Equal("敏捷的棕色狐狸", cache.Get("The quick brown fix"));
        // Four edits in 20 characters score 0.8.
        Assert.False(cache.Contains("The quick brown cats"));
    }

    [Fact]
    public void FuzzyLookupRefusesOtherNumbersGrowingTextOtherNamespacesAndExactOnly()
    {
        var cache = NewCache();
        cache.AddRange([("Level 10 cleared", "第10关通过"), ("Press start", "按开始"), ("A|Hello there friend", "你好朋友")]);

        // "Level 11 cleared" is one edit in 16 characters (1 - 1/16 ≈ 0.94), which is above 0.9,
        // but the differing number rules out the fuzzy hit.
        Assert.False(cache.Contains("Level 11 cleared"));
        // "Press stars" is one edit in 11 characters (1 - 1/11 ≈ 0.91). That passes the default
        // 0.9 on the next line, but a threshold of 1.0 allows exact matches only.
        Assert.False(cache.Contains("Press stars", fuzzyMatchThreshold: 1.0));
        Assert.True(cache.Contains("Press stars"));
        // One added character (1 - 1/12 ≈ 0.92) would pass, but a query longer than the entry is
        // refused unless rejectGrowingText is false.
        Assert.False(cache.Contains("Press start!"));
        Assert.True(cache.Contains("Press start!", rejectGrowingText: false));
        // The entry is stored under the "A|" prefix, so a fuzzy lookup in namespace "B|" does not
        // consider it, while one in "A|" matches despite the one-letter edit.
        Assert.False(cache.Contains("B|Hello there friand", fuzzyNamespace: "B|"));
        Assert.True(cache.Contains("A|Hello there friand", fuzzyNamespace: "A|"));
    }

    /// <summary>
    /// A TimeProvider whose time the test sets, so rejection expiry can be stepped through without
    /// waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void FuzzyFallbackForAKeyWhoseOwnRejectionExpired_LastsAsLongAsTheEntryItCopies()
    {
        var clock = new Clock();
        var tracker = new RejectedFallbackTracker(recordOrigins: false, clock);
        tracker.SetRejected("Open the door", "开门");
        // Sixteen seconds on, the first rejection's fallback is no longer applied, so its retry
        // time lies within those 16 seconds.
        clock.Now += TimeSpan.FromSeconds(16);
        Assert.False(tracker.TryGetForApply("Open the door", out _, out _, out _));

        tracker.SetRejected("Open the doors", "打开门");
        // The expired key finds the newer entry for "Open the doors" by fuzzy match: one edit in
        // 14 characters, about 0.93.
        Assert.True(tracker.TryLookup("Open the door", null, 0.9, false, out var match, out var kind));
        Assert.Equal(("打开门", RejectedFallbackKind.Fuzzy), (match.Value, kind));

        clock.Now += TimeSpan.FromSeconds(14);
        // Applied at 14 seconds and gone at 16 seconds after "Open the doors" was rejected: the
        // fuzzy fallback expires with the entry it copied, not its own timer.
        Assert.True(tracker.TryGetForApply("Open the door", out var kept, out _, out _));
        Assert.Equal("打开门", kept);
        clock.Now += TimeSpan.FromSeconds(2);
        Assert.False(tracker.TryGetForApply("Open the door", out _, out _, out _));
    }
}
