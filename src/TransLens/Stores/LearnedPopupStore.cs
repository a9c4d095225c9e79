/*
 * The window classes learned as popups of translation targets, kept in learned-popups.json under
 * the user folder (a JSON array of class names). The overlays learn them from the popup watcher in
 * learning mode; the settings dialog lists them and removes those
 * the user no longer wants translated.
 */
using System.IO;
using System.Text.Json;

namespace TransLens.Stores;

/// <summary>The learned popup window classes, read from and written to the user folder.</summary>
public sealed class LearnedPopupStore
{
    private readonly string path = Path.Combine(PathUtility.UserDir, "learned-popups.json");
    private readonly List<string> classes;

    /// <summary>Reads the learned classes; a missing or unreadable file gives none.</summary>
    public LearnedPopupStore()
    {
        try
        {
            classes = File.Exists(path) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            classes = [];
        }
    }

    /// <summary>The learned class names, in the order they were learned.</summary>
    public IReadOnlyList<string> Classes
    {
        get
        {
            lock (classes)
            {
                return [.. classes];
            }
        }
    }

    /// <summary>Learns <paramref name="className"/> and saves the classes, unless it is known.</summary>
    public void Add(string className)
    {
        lock (classes)
        {
            if (!classes.Contains(className))
            {
                classes.Add(className);
                Save();
            }
        }
    }

    /// <summary>Forgets <paramref name="className"/> and saves the rest.</summary>
    public void Remove(string className)
    {
        lock (classes)
        {
            if (classes.Remove(className))
            {
                Save();
            }
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(PathUtility.UserDir);
        File.WriteAllText(path, JsonSerializer.Serialize(classes));
    }
}
