/*
 * Shows the Pro license state held by an ILicenseService and lets the user activate a pasted
 * signed token or deactivate the current license. LoadAsync has the service initialize first, then
 * copies its state into the view. Both commands call the service and then RefreshFromService, so
 * IsActivated, LicenseStatus and LicenseDetails always follow the service's CurrentState and
 * CurrentLicense. Exceptions become StatusMessage text instead of leaving the command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Core.Enums;

namespace StoragePilot.App.ViewModels;

public partial class LicenseSettingsViewModel : BaseViewModel
{
    private readonly ILicenseService _licenseService;

    [ObservableProperty]
    private string _licenseTokenInput = string.Empty;

    [ObservableProperty]
    private string _licenseStatus = "Free Edition";

    [ObservableProperty]
    private string _licenseDetails = "No signed Pro license is active.";

    [ObservableProperty]
    private bool _isActivated;

    public LicenseSettingsViewModel(ILicenseService licenseService)
    {
        _licenseService = licenseService;
        Title = "License";
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            await _licenseService.InitializeAsync();
            RefreshFromService();
        }
        catch (Exception ex)
        {
            StatusMessage = "Unable to load license state: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task ActivateAsync()
    {
        // A blank or whitespace-only token is rejected before the service is called or IsBusy is
        // set.
        if (string.IsNullOrWhiteSpace(LicenseTokenInput))
        {
            StatusMessage = "Paste the complete signed license token first.";
            return;
        }

        IsBusy = true;
        try
        {
            var success = await _licenseService.ActivateLicenseAsync(LicenseTokenInput);
            // Copied whether activation succeeded or not, so a rejected token shows the service's
            // own reason.
            StatusMessage = _licenseService.StatusMessage;

            if (success)
            {
                // The token is cleared only on success, so a rejected token stays in the box for
                // editing.
                LicenseTokenInput = string.Empty;
            }

            RefreshFromService();
        }
        catch (Exception ex)
        {
            StatusMessage = "License activation failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task DeactivateAsync()
    {
        IsBusy = true;
        try
        {
            await _licenseService.DeactivateLicenseAsync();
            RefreshFromService();
            // Here the message is read after the refresh, unlike activation, where it is read
            // before.
            StatusMessage = _licenseService.StatusMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "License deactivation failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshFromService()
    {
        // Only Pro counts as activated; Expired and Invalid leave the toggle off just like Free.
        IsActivated = _licenseService.CurrentState == LicenseState.Pro;
        LicenseStatus = _licenseService.CurrentState switch
        {
            LicenseState.Pro => "Pro — signed license verified",
            LicenseState.Expired => "License expired — Free features remain available",
            LicenseState.Invalid => "Stored license is invalid — Free features remain available",
            _ => "Free Edition"
        };

        var license = _licenseService.CurrentLicense;
        // With no license object the details reset to the default text, even when the state is
        // Expired or Invalid.
        if (license is null)
        {
            LicenseDetails = "No signed Pro license is active.";
            return;
        }

        // Stored in UTC and shown in local time with the culture's short date and time ("g"); a
        // null expiry reads "No expiry".
        var expires = license.ExpiresAtUtc.HasValue
            ? license.ExpiresAtUtc.Value.ToLocalTime().ToString("g")
            : "No expiry";

        // An empty feature list gets fallback text instead of an empty line.
        var features = license.Features.Count == 0
            ? "No additional signed feature claims"
            : string.Join(", ", license.Features);

        LicenseDetails = $"License ID: {license.LicenseId}\nExpires: {expires}\nSigned features: {features}";
    }
}
