/*
 * The main window's module as AppServices registers it: it opens the translation window in the
 * mode the settings choose, on the chosen target, keeps it until it closes, and opens it again
 * when the target's settings are applied (for the defaults, those of targets without settings of
 * their own). The windows are
 * recorded by a presentation service made with DispatchProxy, as WPF does not run here.
 */
using System.Reflection;
using Kamishibai;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TransLens.Modules.Main;
using TransLens.Stores;

namespace TransLens.Tests.Start;

public sealed class MainWindowModuleTests
{
    [Theory]
    [InlineData(true, nameof(IPresentationService.OpenOverlayMainWindowAsync))]
    [InlineData(false, nameof(IPresentationService.OpenCaptureMainWindowAsync))]
    public async Task A_translation_window_opens_in_the_chosen_mode_and_is_kept_until_it_closes(bool overlay, string opener)
    {
        // bool.ToString gives True or False, which the options binder reads back as the Overlay
        // flag.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection([new("TargetSettings:Overlay", overlay.ToString())])
            .Build();
        // DispatchProxy.Create returns an IPresentationService that sends every call to
        // RecordingPresentation.Invoke.
        var presentation = DispatchProxy.Create<IPresentationService, RecordingPresentation>();
        // Registered after AddTransLens, this proxy is the one GetRequiredService returns for
        // IPresentationService.
        using var provider = new ServiceCollection().AddTransLens(configuration).AddSingleton(presentation).BuildServiceProvider();
        var module = provider.GetRequiredService<IMainWindowModule>();
        var target = new ProcessInfo(42, 7, "notepad", "无标题 - 记事本");

        var info = await module.OpenTranslationAsync(target);

        // Exactly one window opened, through the method for the chosen mode.
        Assert.Equal([opener], ((RecordingPresentation)(object)presentation).Calls.ToList());
        // Opening a translation makes the store's Current the same ProcessInfo instance.
        Assert.Same(target, provider.GetRequiredService<IProcessInfoStore>().Current);
        Assert.Equal(("notepad", (nint)42), (info.Name, info.Target));
        Assert.Equal([info], module.Windows);

        // No window is open on "other", so that call opens nothing; only the notepad call reopens.
        await module.ApplySettingsAsync("other");
        await module.ApplySettingsAsync("notepad");
        Assert.Equal([opener, opener], ((RecordingPresentation)(object)presentation).Calls);
        var reopened = Assert.Single(module.Windows);
        // Each proxy call returns a new window, so the reopened entry holds a different one.
        Assert.NotSame(info.Window, reopened.Window);

        // Closing the window raises Closed, and the module drops its entry.
        reopened.Window.Close();
        Assert.Empty(module.Windows);
    }

    [Fact]
    public async Task Saving_the_defaults_reopens_the_windows_of_targets_without_settings_of_their_own()
    {
        // Only notepad has settings of its own; calc runs on the defaults.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection([new("Targets:notepad:Overlay", "false")]).Build();
        using var provider = new ServiceCollection().AddTransLens(configuration)
            .AddSingleton(DispatchProxy.Create<IPresentationService, RecordingPresentation>()).BuildServiceProvider();
        var module = provider.GetRequiredService<IMainWindowModule>();
        var own = await module.OpenTranslationAsync(new ProcessInfo(42, 7, "notepad", "记事本"));
        var onDefaults = await module.OpenTranslationAsync(new ProcessInfo(43, 8, "calc", "计算器"));

        // An empty target name stands for the defaults.
        await module.ApplySettingsAsync(string.Empty);

        // Notepad's entry is kept as the same instance, and calc's replacement stays in the second
        // position.
        Assert.Equal([own, module.Windows[1]], module.Windows);
        Assert.Equal("calc", module.Windows[1].Name);
        Assert.NotSame(onDefaults.Window, module.Windows[1].Window);
    }

    public class RecordingPresentation : DispatchProxy
    {
        public List<string> Calls { get; } = [];

        /// <summary>
        /// Every call is recorded by method name and answered with a completed Task&lt;IWindow&gt;,
        /// whatever the method.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Calls.Add(targetMethod!.Name);
            return Task.FromResult<IWindow>(new ClosingWindow());
        }
    }

    private sealed class ClosingWindow : IWindow
    {
        public object? DataContext => null;

        public event EventHandler? Closed;

        /// <summary>
        /// Close only raises Closed, which the module's bookkeeping reacts to.
        /// </summary>
        public void Close() => Closed?.Invoke(this, EventArgs.Empty);
    }
}
