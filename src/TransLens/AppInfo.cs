/*
 * Facts about the running app that diagnostics print, such as its version.
 */
namespace TransLens;

/// <summary>The running app's identity.</summary>
public sealed class AppInfo
{
    /// <summary>The one instance.</summary>
    public static AppInfo Instance { get; } = new();

    private AppInfo()
    {
    }

    /// <summary>The app's assembly version as "x.y.z".</summary>
    public string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
