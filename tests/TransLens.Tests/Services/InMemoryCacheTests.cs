/*
 * The translation cache as the app resolves it (ICacheModule over scoped options): exact entries,
 * fuzzy hits within the threshold, and the rules that keep a fuzzy hit from standing in for
 * different text (numbers, growing text, namespaces, exact-only).
 */
using Microsoft.Extensions.DependencyInjection;
using TransLens.Modules;
using TransLens.Modules.Cache;

namespace TransLens.Tests.Services;

public class InMemoryCacheTests
{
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
        cache.AddRange([("Open the door", "开门"), ("Open the door", "打开门")]);

        Assert.True(cache.Contains("Open the door"));
        Assert.Equal("打开门", cache.Get("Open the door"));
        Assert.False(cache.Contains("Close the window"));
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

        Assert.False(cache.Contains("Level 11 cleared"));
        Assert.False(cache.Contains("Press stars", fuzzyMatchThreshold: 1.0));
        Assert.True(cache.Contains("Press stars"));
        Assert.False(cache.Contains("Press start!"));
        Assert.True(cache.Contains("Press start!", rejectGrowingText: false));
        Assert.False(cache.Contains("B|Hello there friand", fuzzyNamespace: "B|"));
        Assert.True(cache.Contains("A|Hello there friand", fuzzyNamespace: "A|"));
    }
}
