/*
 * The start-up migration of plain API keys in a settings file: protected with DPAPI (and backed up)
 * where Windows provides it; elsewhere DPAPI is missing, the keys stay as they are and the file is
 * not rewritten.
 */
using System.Text.Json.Nodes;
using TransLens.Plugin.LLMPlugin;

namespace TransLens.Tests.LLMPlugin;

public sealed class SettingsKeyMigratorTests
{
    [Fact]
    public void Plain_api_keys_are_protected_where_dpapi_exists()
    {
        var path = Path.Combine(Path.GetTempPath(), $"translens-settings-{Guid.NewGuid():N}.json");
        const string original = """{"LLMOptions":{"Profiles":{"ThirdParty":{"Model":"m","ApiKey":"sk-plain"}}},"Other":[{"apikey":"k2"}]}""";
        File.WriteAllText(path, original);
        try
        {
            SettingsKeyMigrator.MigrateFile(path);

            var root = JsonNode.Parse(File.ReadAllText(path))!;
            var keys = new[] { root["LLMOptions"]!["Profiles"]!["ThirdParty"]!["ApiKey"]!, root["Other"]![0]!["apikey"]! }
                .Select(key => key.GetValue<string>()).ToArray();
            if (OperatingSystem.IsWindows())
            {
                Assert.All(keys, key => Assert.StartsWith("dpapi:", key));
                Assert.Equal("sk-plain", KeyProtector.Unprotect(keys[0]).Plain);
                Assert.Equal(original, File.ReadAllText(path + ".bak"));
            }
            else
            {
                Assert.Equal(original, File.ReadAllText(path));
                Assert.False(File.Exists(path + ".bak"));
            }
        }
        finally
        {
            File.Delete(path);
            File.Delete(path + ".bak");
        }
    }
}
