/*
 * The licence flow as the app joins it: the activation dialog's view model through LicenseService
 * and LicenseApiClient to the licence server stand-in on a free 127.0.0.1 port, the key-format
 * hints, a refused refresh, and the env-check row. They share LicenseService.Instance, so they stay
 * in one class.
 */
using System.Globalization;
using TransLens.EnvCheck;
using TransLens.Licensing;
using TransLens.Modules.EnvCheck;
using TransLens.Modules.License;
using TransLens.Properties;

namespace TransLens.Tests.Licensing;

public sealed class LicenseFlowTests : IDisposable
{
    private const string Payload = "0123456789ABCDEFGHJKMNPQRS";

    private readonly IDisposable server;

    public LicenseFlowTests()
    {
        var port = FreePort.Next();
        server = LicenseServer.Start(port);
        LicenseService.Instance.Configure($"http://127.0.0.1:{port}");
    }

    [Fact]
    public async Task ActivationIsRefusedAsAnInvalidKeyAndStaysNotActivated()
    {
        // The key is the payload plus its own computed check digit, so it is well formed and the
        // expected InvalidKey message comes from the server refusing it, not from the key-format
        // hints.
        var viewModel = new ActivationViewModel { Key = Payload + LicenseKeyFormat.ComputeCheckDigit(Payload) };

        await viewModel.ActivateCommand.ExecuteAsync(null);

        Assert.Equal(Text("Activation_Result_InvalidKey"), viewModel.Message);
        Assert.Equal(LicenseStatus.NotActivated, LicenseService.Instance.Status);
    }

    [Fact]
    public void KeyFormatHintsBlockActivation()
    {
        var check = LicenseKeyFormat.ComputeCheckDigit(Payload);
        var viewModel = new ActivationViewModel { Key = Payload + "#" };
        Assert.Equal(Text("Activation_Format_InvalidCharacter"), viewModel.Message);

        // Picks a digit that is certain to be wrong: '1' when the correct check digit is '0',
        // otherwise '0'.
        viewModel.Key = Payload + (check == '0' ? '1' : '0');

        Assert.Equal(Text("Activation_Format_Checksum"), viewModel.Message);
        // The checksum hint also leaves the activate command disabled, so the key never reaches
        // the server.
        Assert.False(viewModel.ActivateCommand.CanExecute(null));
    }

    [Fact]
    public async Task RefusedRefreshClearsTheStoredToken()
    {
        // The stored state lands in the temporary user folder set up by TestUserFolder; the test
        // then expects the refused refresh to blank the token to an empty string while the state
        // itself can still be loaded.
        new LicenseState { Key = "K", Token = "stored.token" }.Save();
        LicenseService.Instance.Evaluate();

        var result = await LicenseService.Instance.RefreshAsync();

        Assert.Equal(LicenseFlowOutcome.InvalidKey, result.Outcome);
        Assert.Equal(string.Empty, LicenseState.Load()!.Token);
    }

    [Fact]
    public async Task DetectorWarnsWithoutBlockingWhenNotActivated()
    {
        // The expected Warn row depends on no test in this class leaving the shared service
        // activated.
        var row = await new LicenseDetector().DetectAsync();

        Assert.Equal(("license", EnvCheckStatus.Warn, false), (row.Id, row.Status, row.IsFatal));
        Assert.Equal("未激活，部分功能受限。", row.Detail);
    }

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Looks up the resource text for the current UI culture, so the assertions compare against the
    /// same language the view model uses.
    /// </summary>
    private static string? Text(string key) => Resources.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
}
