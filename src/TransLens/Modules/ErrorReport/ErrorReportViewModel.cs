/*
 * The error report dialog's view model: the report text of a translation failure (message,
 * exception, target, last captured image, app version and system), which the user can save to the
 * diagnostics folder, and the captured image, which the user can open.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using Wpf.Ui;

namespace TransLens.Modules.ErrorReport;

/// <summary>Shows what failed and lets the user keep it.</summary>
public partial class ErrorReportViewModel : ObservableObject
{
    private readonly string lastImagePath;

    /// <summary>Builds the report of <paramref name="ex"/> on <paramref name="target"/>.</summary>
    public ErrorReportViewModel(IContentDialogService? contentDialogService, IOptionsSnapshot<UserSettings>? userSettings, string message, Exception ex, string target, string lastImagePath)
    {
        Message = message;
        this.lastImagePath = lastImagePath;
        var report = new StringBuilder()
            .AppendLine($"时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"版本: {AppInfo.Instance.Version}")
            .AppendLine($"系统: {Environment.OSVersion}")
            .AppendLine($"目标: {target}")
            .AppendLine($"截图: {lastImagePath}")
            .AppendLine($"消息: {message}")
            .AppendLine("异常:")
            .Append(ex);
        ReportText = report.ToString();
    }

    /// <summary>The message shown at the top.</summary>
    public string Message { get; }

    /// <summary>The full report.</summary>
    public string ReportText { get; }

    /// <summary>Where the report was saved, once it was.</summary>
    [ObservableProperty]
    public partial string SavedPath { get; set; } = string.Empty;

    /// <summary>Whether there is a captured image to open.</summary>
    public bool HasImage => File.Exists(lastImagePath);

    /// <summary>Writes the report to the diagnostics folder and shows it there.</summary>
    [RelayCommand]
    private void SaveReport()
    {
        Directory.CreateDirectory(PathUtility.DiagnosticsDir);
        var path = Path.Combine(PathUtility.DiagnosticsDir, $"error-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(path, ReportText);
        SavedPath = path;
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    /// <summary>Opens the last captured image.</summary>
    [RelayCommand]
    private void OpenImage() => Process.Start(new ProcessStartInfo(lastImagePath) { UseShellExecute = true });
}
