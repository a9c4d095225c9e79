/*
 * The start: builds the host with the app's services and views, passes the licence gate (the
 * activation window when the licence is not usable), runs the environment check and then shows
 * the main window. Closing the activation window or the check without going on ends the app.
 */
using System.Windows;
using System.Windows.Threading;
using Kamishibai;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TransLens.Modules.EnvCheck;
using TransLens.Modules.ErrorReport;
using TransLens.Modules.LogView;
using TransLens.Modules.Main;
using TransLens.Modules.Settings;
using TransLens.Modules.Validate;
using Wpf.Ui;

namespace TransLens;

/// <summary>The WPF application.</summary>
public partial class App : Application
{
    private IHost? host;

    /// <summary>Builds the host, then runs the gate, the check and the main window in turn.</summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings { Args = e.Args });
        builder.Configuration.AddTransLensSettings();
        builder.Services.AddTransLens(builder.Configuration)
            .AddSingleton<IContentDialogService, ContentDialogService>()
            .AddSingleton<ISnackbarService, SnackbarService>()
            .AddSingleton<INavigationFrameProvider, NavigationFrameProvider>()
            .AddSingleton<IWindowService, WindowService>()
            .AddTransient<IPresentationService, PresentationService>()
            .AddTransient<MainWindow>()
            .AddPresentation<EnvCheckDialog, EnvCheckViewModel>()
            .AddPresentation<ErrorReportDialog, ErrorReportViewModel>()
            .AddPresentation<ValidateDialog, ValidateViewModel>()
            .AddPresentation<LogView, LogViewModel>()
            .AddPresentation<AllSettingsDialog, AllSettingsViewModel>()
            .AddPresentation<CaptureMainWindow, CaptureMainViewModel>()
            .AddPresentation<OverlayMainWindow, OverlayMainViewModel>();
        host = builder.Build();
        await host.StartAsync();
        var logger = host.Services.GetRequiredService<ILogger<App>>();
        DispatcherUnhandledException += (_, args) =>
        {
            logger.LogError(args.Exception, "未处理的异常");
            args.Handled = true;
        };

        var licensed = false;
        CheckLicense(ref licensed);
        if (!licensed)
        {
            logger.LogInformation("未激活，退出。");
            Shutdown();
            return;
        }

        var presentation = host.Services.GetRequiredService<IPresentationService>();
        if (!await presentation.OpenEnvCheckDialogAsync())
        {
            logger.LogInformation("环境检测未继续，退出。");
            Shutdown();
            return;
        }

        MainWindow = host.Services.GetRequiredService<MainWindow>();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    /// <summary>Stops the host with the app.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        host?.StopAsync().GetAwaiter().GetResult();
        host?.Dispose();
        base.OnExit(e);
    }

    /// <summary>The licence gate (App.License.cs): sets <paramref name="usable"/> when the app may run.</summary>
    partial void CheckLicense(ref bool usable);
}
