/*
 * The machine fingerprint a licence token is bound to: a SHA-256 digest of the operating system's
 * machine identifier (the MachineGuid in the registry on Windows, the machine-id file elsewhere),
 * so the raw identifier never leaves the machine. Empty when no identifier can be read.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TransLens.Licensing;

/// <summary>本机指纹。</summary>
internal static class MachineFingerprint
{
    /// <summary>本机指纹（64 位小写十六进制，同一台机器上恒定）；读不到机器标识时返回空串。</summary>
    public static string Compute()
    {
        try
        {
            var id = OperatingSystem.IsWindows() ? ReadMachineGuid() : ReadMachineId();
            return string.IsNullOrWhiteSpace(id)
                ? string.Empty
                : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim())));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Windows 安装时生成的 MachineGuid（始终读 64 位注册表视图）。</summary>
    private static string? ReadMachineGuid()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    /// <summary>systemd / D-Bus 的 machine-id。</summary>
    private static string? ReadMachineId()
        => new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists).Select(File.ReadAllText).FirstOrDefault();
}
