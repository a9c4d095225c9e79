/* Temporary declarations of types the services area owns; the lead deletes this file at merge. */
namespace TransLens.Modules
{
    public class TargetSettings
    {
        public IDictionary<string, string> SelectedPlugins { get; set; } = new Dictionary<string, string>();
        public LanguageOptions Language { get; set; } = new();
    }

    public interface ICacheModule
    {
        bool Contains(string src, double? fuzzyMatchThreshold = null, string? fuzzyNamespace = null, bool rejectGrowingText = true);
        string Get(string src);
        void AddRange(IEnumerable<(string Src, string Dst)> pairs);
    }
}

namespace TransLens.Properties
{
    internal static class Resources
    {
        public static string SceneMode_Desc => "";
        public static string GameScanMode_Desc => "";
        public static string SubtitleAutoTrack_Desc => "";
        public static string VideoAreas_Desc => "";
        public static string GameAreas_Desc => "";
    }
}
