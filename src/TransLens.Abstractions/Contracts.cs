/*
 * Small shared contracts of the app and its plug-ins: the marker of a settings object, the language
 * and common settings every part reads, the exception whose message is meant for the user, and the
 * attribute that takes a description from a resource.
 */
using System.Globalization;
using TransLens.ComponentModel;

namespace TransLens
{
    /// <summary>Marks a settings object that the settings dialog shows in a property grid.</summary>
    public interface IPluginParam;

    /// <summary>源语言与目标语言设置。</summary>
    public class LanguageOptions
    {
        private bool isSourceAutoDetect;

        /// <summary>Culture name of the source language.</summary>
        public string Source { get; set; } = "en";

        /// <summary>Culture name of the target language.</summary>
        public string Target { get; set; } = "zh-Hans";

        /// <summary>Whether the translator detects the source language itself.</summary>
        public bool IsSourceAutoDetect
        {
            get => isSourceAutoDetect;
            set
            {
                isSourceAutoDetect = value;
                IsSourceAutoDetectConfigured = true;
            }
        }

        /// <summary>False until <see cref="IsSourceAutoDetect"/> was set, by the user or from the settings file.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsSourceAutoDetectConfigured { get; private set; }
    }

    /// <summary>应用级通用设置。</summary>
    public class CommonSettings
    {
        /// <summary>Root folder of the downloaded models; empty for the default.</summary>
        public string? ModelStorageRoot { get; set; }

        /// <summary>Address of the offline model registry's models.json, from which missing models are downloaded.</summary>
        public string? ModelRegistryUrl { get; set; }
    }

    /// <summary>The kinds of fault <see cref="ModelStoragePathPolicy"/> finds in a model storage root.</summary>
    public enum ModelStoragePathError
    {
        None,
        Empty,
        Invalid,
        NotLocalDrive,
        NonAscii,
        DriveRoot,
    }
}

namespace TransLens.Abstractions
{
    /// <summary>An error whose message is shown to the user as it is.</summary>
    public class AppUserException(string message) : Exception(message);
}

namespace TransLens.ComponentModel
{
    /// <summary>A description read from a resource, in the current UI language.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizedDescriptionAttribute(Type resourceType, string resourceName) : DescriptionAttribute
    {
        public override string Description =>
            resourceType.GetResourceManager()?.GetString(resourceName, CultureInfo.CurrentUICulture) ?? resourceName;
    }
}
