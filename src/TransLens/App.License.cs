/*
 * The licence gate of the start: the licence server from the settings, the integrity check, the
 * evaluation of the stored licence (refreshed with the server when its status asks for it; a
 * refused or failed refresh leaves the status as the evaluator gives it) and, when it is not
 * usable, the activation window.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TransLens.Licensing;
using TransLens.Modules.License;

namespace TransLens;

public partial class App
{
    partial void CheckLicense(ref bool usable)
    {
        var license = LicenseService.Instance;
        license.Configure(host!.Services.GetRequiredService<IOptions<UserSettings>>().Value.LicenseServerUrl);
        license.IntegrityCheckStartup();
        if (license.Evaluate() == LicenseStatus.NeedsRefresh)
        {
            // Off the UI thread, so the wait cannot block the refresh's own continuations.
            Task.Run(() => license.RefreshAsync()).GetAwaiter().GetResult();
        }
        if (license.IsUsable)
        {
            usable = true;
            return;
        }

        var viewModel = new ActivationViewModel();
        var view = new ActivationView { DataContext = viewModel };
        viewModel.CloseRequested += result => view.DialogResult = result;
        SessionEndingCancelEventHandler exit = (_, _) => view.RequestExit();
        SessionEnding += exit;
        usable = view.ShowDialog() == true;
        SessionEnding -= exit;
    }
}
