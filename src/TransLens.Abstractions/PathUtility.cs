/*
 * Computes the app's folders: a per-user folder under local application data for settings,
 * diagnostics and user tessdata, and the install folder holding the built-in tessdata. TessdataDir
 * is evaluated again on every read and picks the built-in folder unless the user folder already
 * holds every built-in traineddata file.
 */
using System;
using System.IO;
using System.Linq;

namespace TransLens;

public static class PathUtility
{
    private const string BrandDir = "WanYiJing";

    /// <summary>进程所在目录，即安装根。</summary>
    private static string ResolveInstallRootDir()
    {
        // ProcessPath can be null; then the first command-line argument is resolved to a full path
        // instead.
        var procDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(procDir)) return procDir;
        return Path.GetDirectoryName(Path.GetFullPath(Environment.GetCommandLineArgs()[0]))
                ?? throw new InvalidOperationException("无法定位安装根目录。");
    }

    public static string TessdataDir { get => ResolveTessdataDir(); }

    /// <summary>内置 tessdata 存在时优先使用; 用户目录已含全部内置文件时使用用户目录。</summary>
    private static string ResolveTessdataDir()
    {
        try
        {
            // A missing built-in folder, one without traineddata files, or one that cannot be read
            // all lead to the user folder.
            if (Directory.Exists(BuiltInTessdataDir) && Directory.EnumerateFiles(BuiltInTessdataDir, "*.traineddata").Any())
                return UserTessdataContainsBuiltInSet() ? UserTessdataDir : BuiltInTessdataDir;
        }
        catch
        {
            // 读取失败时使用用户目录。
        }
        return UserTessdataDir;
    }

    /// <summary>用户目录是否包含全部内置 traineddata 文件。</summary>
    private static bool UserTessdataContainsBuiltInSet()
    {
        try
        {
            if (!Directory.Exists(UserTessdataDir)) return false;
            // Only file names are compared, not sizes or contents; extra files in the user folder
            // do not matter.
            foreach (var source in Directory.EnumerateFiles(BuiltInTessdataDir, "*.traineddata"))
            {
                if (!File.Exists(Path.Combine(UserTessdataDir, Path.GetFileName(source)))) return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static readonly string UserDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandDir);

    public static readonly string InstallRootDir = ResolveInstallRootDir();

    public static readonly string UserSettings = Path.Combine(UserDir, "settings.json");

    public static readonly string DiagnosticsDir = Path.Combine(UserDir, "diagnostics");

    /// <summary>用户可替换的 tessdata 目录。</summary>
    public static readonly string UserTessdataDir = Path.Combine(UserDir, "tessdata");

    /// <summary>
    /// Static initializers run in declaration order, so InstallRootDir and UserDir must stay above
    /// the fields built from them, or Path.Combine would receive null.
    /// </summary>
    public static readonly string BuiltInTessdataDir = Path.Combine(InstallRootDir, "tessdata");

    /// <summary>已移除的 ProgramData 共享存储目录, 现为 UserDir 的别名。</summary>
    [Obsolete("Use UserDir instead. ProgramData shared storage has been removed; this now aliases UserDir.")]
    public static readonly string SharedDir = UserDir;
}
