/*
 * Immutable record pairing a name, a native handle value and a window.
 */
namespace TransLens.Modules.Main
{
    public record WindowInfo(
        string Name,
        nint Target,
        Kamishibai.IWindow Window);
}
