/*
 * The hot keys as AppServices builds them: the bindings come from the user settings, and a pressed
 * key acts on the translation window that owns the foreground (the one whose process family holds
 * the foreground window, else the lone one), or opens a translation on the foreground window when
 * none is open. The windows are recorded by a presentation service made with DispatchProxy.
 */
using System.Reflection;
using Kamishibai;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TransLens.Modules.Main;
using TransLens.Modules.Startup;
using TransLens.Stores;

namespace TransLens.Tests.Windows;

public sealed class ApplicationHotKeyTests
{
    [Fact]
    public async Task A_hot_key_acts_on_the_translation_that_owns_the_foreground()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection([
            new("UserSettings:HotKeys:0:Id", "1"),
            new("UserSettings:HotKeys:0:Modifiers", "Control, Alt"),
            new("UserSettings:HotKeys:0:VirtualKey", "84"),
            new("UserSettings:HotKeys:0:Action", "ToggleTranslation"),
        ]).Build();
        var tree = new BuiltProcessTree { [100] = (0, 10), [200] = (0, 10), [201] = (200, 20), [300] = (0, 1) };
        var game = new ProcessInfo(0x10, 100, "game", "游戏");
        var tool = new ProcessInfo(0x20, 200, "tool", "工具");
        var toolDialog = new ProcessInfo(0x21, 201, "tool-helper", "对话框");
        var notepad = new ProcessInfo(0x30, 300, "notepad", "记事本");
        var presentation = DispatchProxy.Create<IPresentationService, Presentation>();
        using var provider = new ServiceCollection().AddTransLens(configuration)
            .AddSingleton(presentation)
            .AddSingleton<IProcessInfoStore>(new Windows([game, tool, toolDialog, notepad]))
            .AddSingleton(tree.Coordinator())
            .BuildServiceProvider();
        Assert.Equal([new ApplicationHotKeyBinding(1, ApplicationHotKeyModifiers.Control | ApplicationHotKeyModifiers.Alt, 84, ApplicationHotKeyAction.ToggleTranslation)],
            provider.GetRequiredService<IOptions<UserSettings>>().Value.HotKeys);
        var main = provider.GetRequiredService<IMainWindowModule>();
        var hotKeys = provider.GetRequiredService<ApplicationHotKeyService>();
        foreach (var target in (ProcessInfo[])[game, tool])
        {
            await main.OpenTranslationAsync(target);
            provider.GetRequiredService<OverlayTargetWatch>().Start(target.Hwnd, (uint)target.ProcessId, target.Name);
        }

        await hotKeys.RunAsync(ApplicationHotKeyAction.OpenSettings, toolDialog.Hwnd);
        await hotKeys.RunAsync(ApplicationHotKeyAction.ToggleTranslation, toolDialog.Hwnd);
        Assert.Equal([game.Hwnd], main.Windows.Select(info => info.Target));

        // The lone translation is the current one, whatever the foreground; with none, it opens.
        await hotKeys.RunAsync(ApplicationHotKeyAction.ToggleTranslation, notepad.Hwnd);
        await hotKeys.RunAsync(ApplicationHotKeyAction.ToggleTranslation, notepad.Hwnd);
        Assert.Equal([notepad.Hwnd], main.Windows.Select(info => info.Target));
        Assert.Equal(["OpenAllSettingsDialogAsync:tool"], ((Presentation)(object)presentation).Settings);
    }

    public class Presentation : DispatchProxy
    {
        public List<string> Settings { get; } = [];

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod!.ReturnType == typeof(Task<IWindow>))
                return Task.FromResult<IWindow>(new Window());
            Settings.Add($"{targetMethod.Name}:{args![0]}");
            return Task.FromResult(true);
        }
    }

    private sealed class Window : IWindow
    {
        public object? DataContext => null;

        public event EventHandler? Closed;

        public void Close() => Closed?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Windows(IReadOnlyList<ProcessInfo> windows) : IProcessInfoStore
    {
        public ProcessInfo? Current { get; set; }

        public IReadOnlyList<ProcessInfo> GetWindows() => windows;
    }
}
