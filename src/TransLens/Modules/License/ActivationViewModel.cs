/*
 * Drives the licence activation dialog. Each change to the bound key is format-checked. The
 * activate or transfer command sends the key to the shared licence service and turns the returned
 * outcome into a localised message. A seats-full outcome enables the transfer command until the
 * key changes again. A granted seat raises CloseRequested with true, while Exit raises it with
 * false. IsBusy disables both commands for as long as a request runs.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TransLens.Licensing;

namespace TransLens.Modules.License;

public partial class ActivationViewModel : ObservableObject
{
    /// <summary>
    /// Each edit re-evaluates both commands and runs OnKeyChanged, which drops any transfer offer
    /// and replaces the message with a format hint or nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    [NotifyCanExecuteChangedFor(nameof(TransferCommand))]
    private string key = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    [NotifyCanExecuteChangedFor(nameof(TransferCommand))]
    private bool isBusy;

    /// <summary>
    /// Only a seats-full outcome sets this to true. While it is false, the transfer command stays
    /// disabled whatever the key is.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TransferCommand))]
    private bool canTransfer;

    /// <summary>Raised when the dialog should close; the argument is the dialog result
    /// (true once a seat is granted — activation or an adopted transfer).</summary>
    public event Action<bool>? CloseRequested;

    public string Title => L("Activation_Title");
    public string Header => L("Activation_Header");
    public string KeyPlaceholder => L("Activation_KeyPlaceholder");
    public string ActivateLabel => L("Activation_Activate");
    public string TransferLabel => L("Activation_Transfer");
    public string ExitLabel => L("Activation_Exit");
    public string BuyLabel => L("Activation_Buy");
    public string RecoverLabel => L("Activation_Recover");
    public string PurchaseHelp => L("Activation_PurchaseHelp");

    /// <summary>
    /// The key must pass the local format check, checksum included, before any request can be sent.
    /// </summary>
    private bool CanActivate()
        => !IsBusy && LicenseKeyFormat.Validate(Key) == LicenseKeyFormatStatus.Valid;

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        // Setting this first disables both commands, so a second click cannot start an overlapping
        // request. The finally block always enables them again.
        IsBusy = true;
        Message = L("Activation_Busy");
        try
        {
            var result = await LicenseService.Instance.ActivateAsync(Key);
            Apply(result, isTransfer: false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled request leaves no message rather than reporting an error.
            Message = string.Empty;
        }
        catch (Exception ex)
        {
            Message = WithDetail(L("Activation_Result_ServerError"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanTransferExecute()
        => !IsBusy && CanTransfer && LicenseKeyFormat.Validate(Key) == LicenseKeyFormatStatus.Valid;

    [RelayCommand(CanExecute = nameof(CanTransferExecute))]
    private async Task TransferAsync()
    {
        IsBusy = true;
        Message = L("Activation_Busy");
        try
        {
            var result = await LicenseService.Instance.TransferAsync(Key);
            Apply(result, isTransfer: true);
        }
        catch (OperationCanceledException)
        {
            Message = string.Empty;
        }
        catch (Exception ex)
        {
            Message = WithDetail(L("Activation_Result_ServerError"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Exit() => CloseRequested?.Invoke(false);

    [RelayCommand]
    private void Buy() => OpenUrl("https://www.vendor.example/buy.html");

    [RelayCommand]
    private void Recover() => OpenUrl("https://www.vendor.example/recover.html");

    /// <summary>
    /// Turns a flow outcome into the dialog's message. Only Success closes the dialog, and only
    /// SeatsFull opens the transfer path.
    /// </summary>
    private void Apply(LicenseFlowResult result, bool isTransfer)
    {
        switch (result.Outcome)
        {
            case LicenseFlowOutcome.Success:
                Message = L("Activation_Result_Success");
                CloseRequested?.Invoke(true);
                break;
            case LicenseFlowOutcome.SeatsFull:
                CanTransfer = true;
                Message = L("Activation_Result_SeatsFull");
                break;
            case LicenseFlowOutcome.InvalidKey:
                // The same outcome reads as a failed transfer after a transfer request, and as an
                // invalid key after an activation.
                Message = isTransfer
                    ? L("Activation_TransferFailed")
                    : L("Activation_Result_InvalidKey");
                break;
            case LicenseFlowOutcome.RateLimited:
                Message = L("Activation_Result_RateLimited");
                break;
            case LicenseFlowOutcome.NotConfigured:
                Message = L("Activation_Result_NotConfigured");
                break;
            case LicenseFlowOutcome.NetworkError:
                Message = WithDetail(L("Activation_Result_NetworkError"), result.Message);
                break;
            case LicenseFlowOutcome.ServerError:
                Message = WithDetail(L("Activation_Result_ServerError"), result.Message);
                break;
            case LicenseFlowOutcome.BadToken:
            case LicenseFlowOutcome.FingerprintMismatch:
                Message = L("Activation_Result_BadToken");
                break;
            case LicenseFlowOutcome.FingerprintUnavailable:
                Message = L("Activation_Result_FingerprintUnavailable");
                break;
        }
    }

    /// <summary>
    /// Appends the detail in brackets only when it has visible text. For example, text "Failed"
    /// with detail "timeout" gives "Failed (timeout)", while detail " " gives just "Failed".
    /// </summary>
    private static string WithDetail(string text, string detail)
        => string.IsNullOrWhiteSpace(detail) ? text : $"{text} ({detail})";

    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The address goes into the message so the user can still open it by hand when the
            // shell launch fails.
            Message = WithDetail(L("Activation_OpenUrlFailed") + " " + url, ex.Message);
        }
    }

    partial void OnKeyChanged(string value)
    {
        // A transfer offer is only valid for the key it was raised for.
        CanTransfer = false;
        Message = LicenseKeyFormat.Validate(value) switch
        {
            LicenseKeyFormatStatus.InvalidCharacter => L("Activation_Format_InvalidCharacter"),
            LicenseKeyFormatStatus.ChecksumMismatch => L("Activation_Format_Checksum"),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Falls back to the resource key itself when no string exists for it, so a missing entry shows
    /// its key name instead of null.
    /// </summary>
    private static string L(string resourceKey)
        => Properties.Resources.ResourceManager.GetString(resourceKey, System.Globalization.CultureInfo.CurrentUICulture)
           ?? resourceKey;
}
