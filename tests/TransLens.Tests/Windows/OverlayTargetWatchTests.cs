/*
 * The overlay's view of its target as AppServices builds it: the popups of the target's process
 * family (bounds in screen pixels, as the popup tracker holds them) and the pointer hide the texts
 * under them, while a popup of another program does not; and the hit-test samples over the target
 * hide the overlay only when other programs cover it.
 */
using System.Drawing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TransLens.Modules.Main;
using TransLens.Modules.WindowDiscovery;

namespace TransLens.Tests.Windows;

public sealed class OverlayTargetWatchTests
{
    private readonly BuiltProcessTree tree = new() { [100] = (0, 10), [101] = (100, 20), [300] = (0, 1) };

    [Fact]
    public void Family_popups_and_the_pointer_hide_the_texts_under_them()
    {
        using var provider = Provider();
        using var watch = provider.GetRequiredService<OverlayTargetWatch>();
        watch.Start(0x10, 100, "game");
        var popups = provider.GetRequiredService<PopupTracker>();
        popups.Add(101, 0x11, new RectangleF(1100, 1050, 200, 100));
        popups.Add(300, 0x31, new RectangleF(1400, 1400, 100, 100));
        var underPopup = Text(60, 30);
        var underOtherProgram = Text(200, 200);
        var underPointer = Text(0, 0);
        TextRect[] texts = [underPopup, underOtherProgram, underPointer];

        // The target's top left is at (1000,1000); one image pixel is two screen pixels.
        Assert.Equal([underOtherProgram], watch.VisibleTexts(texts, new PointF(1000, 1000), 2, new PointF(1010, 1005), false));
        Assert.Equal([underPointer], watch.VisibleTexts(texts, new PointF(1000, 1000), 2, new PointF(1010, 1005), true));
    }

    [Fact]
    public void Only_windows_of_other_programs_cover_the_overlay()
    {
        using var provider = Provider();
        using var watch = provider.GetRequiredService<OverlayTargetWatch>();
        watch.Start(0x10, 100, "game");
        using var overlay = provider.GetRequiredService<OverlayWindowOcclusionPolicy>().RegisterOverlay(0x50, 0x51);

        OverlayHitKind[] kinds = [watch.Classify(0, 0), watch.Classify(0x51, 1), watch.Classify(0x11, 101), watch.Classify(0x60, 0), watch.Classify(0x31, 300)];

        Assert.Equal([OverlayHitKind.Unknown, OverlayHitKind.OverlayContent, OverlayHitKind.Game, OverlayHitKind.OtherWindow, OverlayHitKind.Occluder], kinds);
        Assert.False(OverlayVisibilityPolicy.ShouldShowOverlay([.. kinds[..2], .. Enumerable.Repeat(OverlayHitKind.Occluder, 7)]));
        Assert.True(OverlayVisibilityPolicy.ShouldShowOverlay([.. kinds[..3], .. Enumerable.Repeat(OverlayHitKind.Occluder, 6)]));
    }

    private ServiceProvider Provider() => new ServiceCollection()
        .AddTransLens(new ConfigurationBuilder().Build())
        .AddSingleton(tree.Coordinator())
        .BuildServiceProvider();

    private static TextRect Text(double x, double y) => new($"{x},{y}", x, y, 50, 20, 12, false, Color.White, Color.Black);
}
