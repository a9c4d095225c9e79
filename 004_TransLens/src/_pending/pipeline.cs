/*
 * Placeholders until the start branch merges (the lead deletes this file then): the
 * members of types those branches own that the translation windows' view models call, with the
 * same names and shapes.
 */
using Wpf.Ui.Controls;

namespace TransLens
{
    /// <summary>The app's openers the translation windows call (the start's branch declares them all).</summary>
    public interface IPresentationService
    {
        /// <summary>Opens the error report for a failure of the target's translation.</summary>
        Task<bool> OpenErrorReportDialogAsync(string message, Exception ex, string target, string lastIamgePath, object? owner = default);

        /// <summary>Opens the settings dialog for the target.</summary>
        Task<bool> OpenAllSettingsDialogAsync(string target, bool? applyMode, object? owner = default);

        /// <summary>Shows a message box and completes with the button pressed.</summary>
        Task<MessageBoxResult> ShowMessageAsync(MessageContext context, CancellationToken cancellationToken = default);
    }

    /// <summary>A message box's title, message and button texts.</summary>
    public record MessageContext(string Title, string Message)
    {
        public string? CloseButtonText { get; init; }
        public string? PrimaryButtonText { get; init; }
        public string? SecondaryButtonText { get; init; }
    }
}

namespace Wpf.Ui.Controls
{
    /// <summary>The button a message box was closed with.</summary>
    public enum MessageBoxResult
    {
        None,
        Primary,
        Secondary,
    }
}

namespace TransLens.Stores
{
    /// <summary>A top-level window of a process.</summary>
    public sealed record ProcessInfo(nint Hwnd, int ProcessId, string Name, string Title);

    /// <summary>Lists target windows and holds the chosen one.</summary>
    public interface IProcessInfoStore
    {
        /// <summary>The target the next translation window opens on.</summary>
        ProcessInfo? Current { get; set; }
    }
}
