/*
 * The plug-in's settings object: the test-connection command against the stand-in and the
 * third-party profiles across a JSON save and load.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using TransLens.Plugin.LLMPlugin;
using TransLens.Plugin.LLMPlugin.Properties;

namespace TransLens.Tests.LLMPlugin;

public sealed class LLMOptionsTests
{
    [Fact]
    public async Task Test_connection_reports_success_and_the_service_error()
    {
        using var server = new LlmStandIn();
        var options = server.Options(LLMProvider.ThirdParty);
        // Cast to IAsyncRelayCommand so ExecuteAsync can be awaited and TestConnectionResult read
        // after the request completes.
        var command = (IAsyncRelayCommand)options.TestConnectionCommand;

        await command.ExecuteAsync(null);
        Assert.Equal(string.Format(Resources.TestConnection_Success, LlmStandIn.Model), options.TestConnectionResult);
        // A successful test also records the model among the recent models.
        Assert.Equal([LlmStandIn.Model], options.RecentModels);

        options.ApiKey = "sk-wrong";
        await command.ExecuteAsync(null);
        Assert.Equal(
            string.Format(Resources.TestConnection_Failed, "HTTP 401 Unauthorized: Incorrect API key provided."),
            options.TestConnectionResult);
    }

    [Fact]
    public void Third_party_profiles_are_kept_across_a_save_and_load()
    {
        var options = new LLMOptions { Provider = LLMProvider.ThirdParty };
        // Set before the profile switch, this model goes to the default profile; the model, key
        // and endpoint set after the switch land in MyLocal, as the reload assertions show.
        options.Model = "default-model";
        options.ThirdPartyProfile = "MyLocal";
        options.Model = "m1";
        options.ApiKey = "sk-1";
        options.Endpoint = "http://127.0.0.1:1/v1";

        var loaded = JsonSerializer.Deserialize<LLMOptions>(JsonSerializer.Serialize(options))!;

        Assert.Equal(("MyLocal", "m1", "sk-1", "http://127.0.0.1:1/v1"), (loaded.ThirdPartyProfile, loaded.Model, loaded.ApiKey, loaded.Endpoint));
        Assert.Equal([Resources.ThirdPartyProfile_Default, "MyLocal"], loaded.ThirdPartyProfileNames);
        // A lower-case name still selects MyLocal, since its model m1 comes back.
        loaded.ThirdPartyProfileName = "mylocal";
        Assert.Equal("m1", loaded.Model);
        // Switching back to the default profile restores the model that was set before the switch.
        loaded.ThirdPartyProfileName = Resources.ThirdPartyProfile_Default;
        Assert.Equal("default-model", loaded.Model);
    }
}
