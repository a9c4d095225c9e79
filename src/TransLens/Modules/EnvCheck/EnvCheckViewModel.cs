/*
 * Drives the pre-start environment check wizard. RunAsync gathers results from the injected check
 * service into Items and sets HasFatal, which disables ContinueCommand while a fatal check has
 * failed. Row buttons call back into ExecuteActionAsync, which opens a download page, a folder or
 * the settings dialog, or copies a text report built from the current rows. ContinueAsync and
 * Dispose both mark the wizard as closing and cancel any run in progress.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Kamishibai;
using TransLens.EnvCheck;

namespace TransLens.Modules.EnvCheck;

/// <summary>
/// 启动前环境检测向导（Wizard）的窗口级 MVVM。
/// 致命项未修复则不能继续。
/// </summary>
[OpenDialog]
public partial class EnvCheckViewModel : ObservableObject, IDisposable
{
    // 致命项修复引导链接。
    private const string SnippingToolStoreUrl =
        "ms-windows-store://pdp/?ProductId=9MZ95KL8MR0L";
    private const string VcRedistUrl =
        "https://aka.ms/vs/17/release/vc_redist.x64.exe";

    private readonly IEnvironmentCheck _check;
    private readonly IPresentationService _presentationService;
    private readonly ILogger<EnvCheckViewModel> _logger;
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Once this is set, a run that finishes afterwards leaves Items and HasFatal untouched;
    /// RunAsync clears it again at the start of each run.
    /// </summary>
    private bool _isClosing;

    /// <summary>检测结果行构成的载荷；致命项按状态/分类提供行动入口。</summary>
    public ObservableCollection<EnvCheckItemViewModel> Items { get; } = new();

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    public partial bool HasFatal { get; set; }

    public EnvCheckViewModel(
        [Inject] IEnvironmentCheck check,
        [Inject] IPresentationService presentationService,
        [Inject] ILogger<EnvCheckViewModel> logger)
    {
        _check = check;
        _presentationService = presentationService;
        _logger = logger;
    }

    [RelayCommand]
    public async Task RunAsync()
    {
        // Re-entry guard: a second RunAsync call while one is running returns at once instead of
        // starting a parallel run.
        if (IsBusy) return;

        IsBusy = true;
        _isClosing = false;
        // A new source is created for each run and disposed in finally, so _runCts is non-null
        // only while a run is in flight, which is the only time ContinueAsync and Dispose can
        // cancel it.
        _runCts = new CancellationTokenSource();
        try
        {
            // Let the wizard window show its "检测中…" state before the detectors run.
            await Task.Yield();
            // ConfigureAwait(true) resumes on the captured context, so the ObservableCollection
            // and the observable properties below are updated on the UI thread.
            var results = await _check.RunAllAsync(_runCts.Token).ConfigureAwait(true);
            if (_isClosing) return;

            Items.Clear();
            foreach (var result in results)
            {
                Items.Add(
                    new EnvCheckItemViewModel(
                        result,
                        invoke: (id, _) => ExecuteActionAsync(id, result.Id)));
            }

            // Only results that are both fatal and Fail block continuing; a fatal result with Warn
            // status, for example, does not.
            HasFatal = results.Any(r => r.IsFatal && r.Status == EnvCheckStatus.Fail);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from ContinueAsync or Dispose; it is only logged, and finally
            // still resets IsBusy.
            _logger.LogInformation("环境检测被用户继续进入/关闭取消。");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "环境检测执行异常");
        }
        finally
        {
            _runCts?.Dispose();
            _runCts = null;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task ContinueAsync(object? window)
    {
        // The flag is set first so that the run, when its await returns, sees it and skips
        // rebuilding the rows.
        _isClosing = true;
        if (_runCts is { } cts) await cts.CancelAsync().ConfigureAwait(true);

        try
        {
            // If the dialog service throws InvalidOperationException, the command parameter is
            // closed directly instead, provided it is a Window.
            await _presentationService.CloseDialogAsync(true, window);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "环境检测向导 DialogResult 赋值失败，改为直接关闭。");
            if (window is Window win)
            {
                try { win.Close(); } catch (Exception closeEx) { _logger.LogWarning(closeEx, "兜底关闭环境检测向导失败。"); }
            }
        }
    }

    private bool CanContinue() => !HasFatal;

    private async Task ExecuteActionAsync(EnvCheckActionId id, string resultId)
    {
        try
        {
            switch (id)
            {
                case EnvCheckActionId.OpenScreenSketch:
                    OpenUrl(SnippingToolStoreUrl);
                    break;
                case EnvCheckActionId.InstallVcRedist:
                    OpenUrl(VcRedistUrl);
                    break;
                case EnvCheckActionId.OpenDiagnosticsFolder:
                    Directory.CreateDirectory(PathUtility.DiagnosticsDir);
                    Process.Start(new ProcessStartInfo(PathUtility.DiagnosticsDir) { UseShellExecute = true });
                    break;
                case EnvCheckActionId.CopyDiagnostics:
                    System.Windows.Clipboard.SetText(BuildDiagnostics());
                    break;
                case EnvCheckActionId.OpenTesseractLanguageFolder:
                    // Opens the bundled tessdata folder when it exists, otherwise the per-user
                    // one, creating it first if needed.
                    var tessDir = Directory.Exists(PathUtility.TessdataDir) ? PathUtility.TessdataDir : PathUtility.UserTessdataDir;
                    Directory.CreateDirectory(tessDir);
                    Process.Start(new ProcessStartInfo(tessDir) { UseShellExecute = true });
                    break;
                case EnvCheckActionId.DownloadBergamotModel:
                    // All three model actions open the general settings dialog centred on the main
                    // window instead of doing the work here.
                    await _presentationService.OpenAllSettingsDialogAsync(
                        string.Empty, null, Application.Current.MainWindow, new OpenDialogOptions { WindowStartupLocation = Kamishibai.WindowStartupLocation.CenterOwner });
                    break;
                case EnvCheckActionId.ChooseBergamotModelStorage:
                case EnvCheckActionId.RetryBergamotLoad:
                    await _presentationService.OpenAllSettingsDialogAsync(
                        string.Empty, null, Application.Current.MainWindow, new OpenDialogOptions { WindowStartupLocation = Kamishibai.WindowStartupLocation.CenterOwner });
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "执行环境检测动作 {Action} 失败", id);
        }
    }

    private static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Produces a plain-text report of the version, the OS and each current row as "[status]
    /// title（category）: detail", adding an elapsed-time line only for rows that have a time.
    /// </summary>
    private string BuildDiagnostics()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Version: {AppInfo.Instance.Version}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine("=== Environment Check ===");
        foreach (var item in Items)
        {
            sb.AppendLine($"[{item.StatusText}] {item.Title}（{item.CategoryText}）: {item.Detail}");
            if (!string.IsNullOrEmpty(item.ElapsedText)) sb.AppendLine($"  耗时: {item.ElapsedText}");
        }

        return sb.ToString();
    }

    public void Dispose()
    {
        _isClosing = true;
        // Cancel may reach a source that RunAsync's finally block has just disposed; the resulting
        // ObjectDisposedException is ignored.
        try { _runCts?.Cancel(); } catch (ObjectDisposedException) { /* already disposing */ }
        _runCts?.Dispose();
        _runCts = null;
        GC.SuppressFinalize(this);
    }
}
