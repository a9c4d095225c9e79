/*
 * Reads the process tree that TargetWindowFamilyCoordinator walks: every running process with its
 * parent, and a process's identity (ID, start time, image name) so that a reused ID is not taken
 * for the process that owned it before. The Windows implementation uses a Toolhelp snapshot and
 * the process times through Win32.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace TransLens.Modules.WindowDiscovery;

/// <summary>Reads the running processes and their identities.</summary>
internal interface IProcessTreeSnapshotProvider
{
    /// <summary>Every running process with its parent, taken at one moment.</summary>
    IReadOnlyCollection<ProcessTreeEntry> CaptureTree();

    /// <summary>The identity of a running process, or null when it is gone or cannot be opened.</summary>
    ProcessIdentity? TryGetIdentity(uint pid);
}

/// <summary>The process tree of Windows, read through Toolhelp and the process times.</summary>
internal sealed class WindowsProcessTreeSnapshotProvider : IProcessTreeSnapshotProvider
{
    private const uint Th32csSnapProcess = 0x00000002;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private static readonly nint InvalidHandleValue = -1;

    /// <inheritdoc />
    public IReadOnlyCollection<ProcessTreeEntry> CaptureTree()
    {
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot == InvalidHandleValue)
        {
            throw new InvalidOperationException($"无法读取进程列表（Win32 错误 {Marshal.GetLastWin32Error()}）。");
        }

        try
        {
            var entries = new List<ProcessTreeEntry>();
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var ok = Process32FirstW(snapshot, ref entry); ok; ok = Process32NextW(snapshot, ref entry))
            {
                entries.Add(new ProcessTreeEntry(entry.ProcessId, entry.ParentProcessId, entry.ExeFile));
            }

            return entries;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    /// <inheritdoc />
    public ProcessIdentity? TryGetIdentity(uint pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0)
        {
            return null;
        }

        try
        {
            if (!GetProcessTimes(process, out var created, out _, out _, out _))
            {
                return null;
            }

            var buffer = new char[1024];
            var length = buffer.Length;
            var name = QueryFullProcessImageNameW(process, 0, buffer, ref length)
                ? Path.GetFileName(new string(buffer, 0, length))
                : string.Empty;
            return new ProcessIdentity(pid, DateTime.FromFileTimeUtc(created).Ticks, name);
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nuint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(nint process, out long creationTime, out long exitTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
