/*
 * Decides where offline translation models are stored. ResolveRoot takes the configured folder or
 * a default one, then runs ValidateRoot, which normalizes the path and rejects empty, malformed,
 * network, non-ASCII, drive-root and non-fixed-drive locations with a typed error and a message.
 * The default comes from ResolveDefaultRoot, which receives the folder-content check as a delegate
 * so any predicate can drive the drive choice.
 */
using System;
using System.IO;
using System.Linq;

namespace TransLens;

/// <summary>Describes why a configured model-storage root was rejected.</summary>
public sealed record ModelStoragePathValidation(bool IsValid, string? NormalizedPath, ModelStoragePathError Error, string Message)
{
    public static ModelStoragePathValidation Valid(string path) => new(true, path, ModelStoragePathError.None, string.Empty);

    public static ModelStoragePathValidation Invalid(ModelStoragePathError error, string message) =>
        new(false, null, error, message);
}

/// <summary>Owns the ASCII, fixed-local-disk, non-root policy for model storage.</summary>
public static class ModelStoragePathPolicy
{
    private const string DefaultDirectoryName = "WanYiJingData";

    /// <summary>
    /// A blank configured root falls back to the default; either way the result must pass
    /// ValidateRoot, and a failure throws InvalidOperationException with the validation message, so
    /// callers get a normalized path or an exception.
    /// </summary>
    public static string ResolveRoot(string? configuredRoot, string? applicationBaseDirectory = null)
    {
        var validation = ValidateRoot(string.IsNullOrWhiteSpace(configuredRoot)
            ? GetDefaultRoot(applicationBaseDirectory ?? PathUtility.InstallRootDir)
            : configuredRoot);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException(validation.Message);
        }

        return validation.NormalizedPath!;
    }

    public static ModelStoragePathValidation ValidateRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return ModelStoragePathValidation.Invalid(ModelStoragePathError.Empty, "模型存储目录不能为空。");
        }

        string normalized;
        try
        {
            // GetFullPath resolves relative input against the current directory; trimming the
            // trailing separator makes "D:\Models\" and "D:\Models" identical for the checks
            // below.
            normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return ModelStoragePathValidation.Invalid(ModelStoragePathError.Invalid, "模型存储目录格式无效。");
        }

        // A leading double backslash marks a UNC or device path, and a rootless path cannot be
        // tied to a drive; both count as not local.
        if (normalized.StartsWith(@"\\", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(Path.GetPathRoot(normalized)))
        {
            return ModelStoragePathValidation.Invalid(
                ModelStoragePathError.NotLocalDrive,
                "模型只能保存在本地固定磁盘。");
        }

        // Only printable ASCII from 0x20 to 0x7E passes, so one control character or non-English
        // letter anywhere rejects the whole path.
        if (normalized.Any(static c => c is < (char)0x20 or > (char)0x7E))
        {
            return ModelStoragePathValidation.Invalid(
                ModelStoragePathError.NonAscii,
                "离线翻译引擎暂不支持包含中文或其他非英文字符的模型路径。");
        }

        // Normalize trailing separators but keep explicit drive-root input rejected by the model contract.
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(normalized)!), normalized, StringComparison.OrdinalIgnoreCase))
        {
            return ModelStoragePathValidation.Invalid(
                ModelStoragePathError.DriveRoot,
                "不能直接把整个磁盘根目录用作模型目录。");
        }

        try
        {
            // The drive is taken from the root, for example "D:\"; any type other than Fixed, such
            // as removable or network, is rejected.
            var drive = new DriveInfo(Path.GetPathRoot(normalized)!);
            if (drive.DriveType != DriveType.Fixed)
            {
                return ModelStoragePathValidation.Invalid(
                    ModelStoragePathError.NotLocalDrive,
                    "模型只能保存在本地固定磁盘。");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Failures while querying the drive are reported as a result rather than thrown.
            return ModelStoragePathValidation.Invalid(
                ModelStoragePathError.NotLocalDrive,
                "无法确认模型目录所在磁盘。");
        }

        return ModelStoragePathValidation.Valid(normalized);
    }

    private static string GetDefaultRoot(string applicationBaseDirectory)
    {
        // Uses C:\ when SystemDrive is unset or empty; otherwise a backslash is appended, so "D:"
        // becomes "D:\".
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        return ResolveDefaultRoot(
            applicationBaseDirectory,
            systemDrive is { Length: > 0 } ? systemDrive + @"\" : @"C:\",
            DirectoryHasContent);
    }

    /// <summary>Prefers an existing folder on the install drive, then an existing one on the system drive, else the install drive.</summary>
    public static string ResolveDefaultRoot(
        string applicationBaseDirectory,
        string systemDriveRoot,
        Func<string, bool> directoryHasContent)
    {
        // Only the drive root of the install folder is used, so an app in D:\Apps\Tool yields
        // D:\WanYiJingData; UNC or rootless install paths throw.
        var applicationRoot = Path.GetPathRoot(Path.GetFullPath(applicationBaseDirectory));
        if (string.IsNullOrWhiteSpace(applicationRoot) || applicationRoot.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("软件安装位置不在本地固定磁盘，无法自动选择模型目录。");
        }

        var installDriveRoot = Path.Combine(applicationRoot, DefaultDirectoryName);
        if (directoryHasContent(installDriveRoot))
        {
            return installDriveRoot;
        }

        var systemDriveModelRoot = Path.Combine(systemDriveRoot, DefaultDirectoryName);
        // The system-drive folder is checked only when it differs from the install-drive one; with
        // an empty D:\WanYiJingData and a populated C:\WanYiJingData, the C: folder is returned.
        if (!string.Equals(Path.GetFullPath(installDriveRoot), Path.GetFullPath(systemDriveModelRoot), StringComparison.OrdinalIgnoreCase) &&
            directoryHasContent(systemDriveModelRoot))
        {
            return systemDriveModelRoot;
        }

        // When neither folder has content, the install-drive path is returned even if it does not
        // exist yet.
        return installDriveRoot;
    }

    private static bool DirectoryHasContent(string path)
    {
        try
        {
            // A folder counts only if it exists and holds at least one file or subfolder; any
            // exception, such as denied access, counts as empty.
            return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch
        {
            return false;
        }
    }
}
