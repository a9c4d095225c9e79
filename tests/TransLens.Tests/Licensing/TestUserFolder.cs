/*
 * Test set-up: before any test runs, points the per-user data folder (PathUtility.UserDir, which
 * follows XDG_DATA_HOME on Linux) at a fresh temporary folder, so the stored licence never lands in
 * the real user's folder. The folder is removed when the test process exits.
 */
using System.Runtime.CompilerServices;

namespace TransLens.Tests.Licensing;

internal static class TestUserFolder
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        var dir = Path.Combine(Path.GetTempPath(), "translens-user-" + Guid.NewGuid().ToString("N"));
        // The folder must exist, or the runtime ignores it and the data folder's path goes relative.
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        };
    }
}
