/*
 * Finds every property named ApiKey, in any casing, anywhere in the user settings JSON whose value
 * is a string, and replaces it with what KeyProtector.Protect returns. MigrateFile parses the file
 * and walks the tree with MigrateApiKeyNodes, which reports edits through a shared ref flag. The
 * file is rewritten only when something changed, in this order: backup, temp write, then a move
 * over the original.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TransLens.Abstractions;

namespace TransLens.Plugin.LLMPlugin;

/// <summary>
/// Startup migration of the plugin-owned user settings: any plugin-setting node named
/// "ApiKey" holding a plaintext string is re-saved in protected form,
/// leaving a .bak of the original.
/// </summary>
internal static class SettingsKeyMigrator
{
    public static void MigrateIfNeeded() => MigrateFile(PathUtility.UserSettings);

    /// <summary>
    /// Any exception, including malformed JSON, is swallowed so that startup continues.
    /// </summary>
    internal static void MigrateFile(string path)
    {
        var tempPath = path + ".tmp";
        try
        {
            if (!File.Exists(path)) return;
            var root = JsonNode.Parse(File.ReadAllText(path));
            if (root is null) return;
            bool changed = false;
            MigrateApiKeyNodes(root, ref changed);
            if (!changed) return;
            // The backup is taken before any write, and an earlier .bak is overwritten.
            File.Copy(path, path + ".bak", overwrite: true);
            File.WriteAllText(tempPath, root.ToJsonString());
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Best-effort migration. The write goes through a temp file and a move, so the
            // original is untouched; remove the orphaned staging file if it was created.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* swallow */ }
        }
    }

    private static void MigrateApiKeyNodes(JsonNode node, ref bool changed)
    {
        if (node is JsonObject obj)
        {
            // Snapshot the entries first; the loop replaces obj[key] while we iterate.
            foreach (var kv in obj.ToList())
            {
                if (string.Equals(kv.Key, "ApiKey", System.StringComparison.OrdinalIgnoreCase) &&
                    kv.Value is JsonValue val && val.TryGetValue<string>(out var s) && s is not null)
                {
                    var envelope = KeyProtector.Protect(s);
                    // An unchanged result leaves both the node and the flag alone, so a value that
                    // Protect returns as it was causes no rewrite.
                    if (string.Equals(envelope, s, System.StringComparison.Ordinal)) continue;
                    obj[kv.Key] = envelope;
                    changed = true;
                }
                else if (kv.Value is not null)
                {
                    // An ApiKey whose value is not a string, such as an object, ends up here and
                    // is searched like any other node.
                    MigrateApiKeyNodes(kv.Value, ref changed);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var item in arr)
                if (item is not null) MigrateApiKeyNodes(item, ref changed);
        }
    }
}
