/*
 * Edits the persisted settings for custom exclusions, Recovery Vault retention days and license
 * activation, and shows them for binding. LoadSettingsAsync fills the exclusion list and retention
 * value from the settings service. Each command writes through to the service first and then
 * updates the local state and StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.App.ViewModels;

public partial class SettingsViewModel : BaseViewModel
{
    private readonly ISettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    private readonly ISafetyEngine _safetyEngine;

    [ObservableProperty] private string _licenseStatus = "Free Edition";
    [ObservableProperty] private string _licenseKeyInput = string.Empty;
    /// <summary>
    /// Holds the default until LoadSettingsAsync replaces it with the stored value.
    /// </summary>
    [ObservableProperty] private int _recoveryRetentionDays = RecoveryVaultPolicy.DefaultRetentionDays;

    public ObservableCollection<string> CustomExclusions { get; } = [];
    public IReadOnlyList<int> RecoveryRetentionOptions { get; } = RecoveryVaultPolicy.RetentionDayOptions;

    public SettingsViewModel(ISettingsService settingsService, ILicenseService licenseService, ISafetyEngine safetyEngine)
    {
        _settingsService = settingsService;
        _licenseService = licenseService;
        _safetyEngine = safetyEngine;
        Title = "Settings & Preferences";
        // Read once at construction. Only a successful activation changes it afterwards.
        LicenseStatus = $"{_licenseService.CurrentState} Edition";
    }

    [RelayCommand]
    public async Task LoadSettingsAsync()
    {
        // Load Custom Exclusions
        var exclusions = await _settingsService.GetCustomExclusionsAsync();
        CustomExclusions.Clear();
        foreach (var item in exclusions) CustomExclusions.Add(item);

        var retention = await _settingsService.GetSettingAsync<int>(
            RecoveryVaultPolicy.RetentionDaysSettingKey,
            RecoveryVaultPolicy.DefaultRetentionDays);
        // The stored value is normalized through ClampRetentionDays before it is shown.
        RecoveryRetentionDays = RecoveryVaultPolicy.ClampRetentionDays(retention);
    }

    [RelayCommand]
    public async Task SaveRecoverySettingsAsync()
    {
        // The property is normalized before saving, so the stored value and the displayed value
        // stay the same.
        RecoveryRetentionDays = RecoveryVaultPolicy.ClampRetentionDays(RecoveryRetentionDays);
        await _settingsService.SetSettingAsync(
            RecoveryVaultPolicy.RetentionDaysSettingKey,
            RecoveryRetentionDays);
        StatusMessage = $"New Recovery Vault items will use a {RecoveryRetentionDays}-day retention period.";
    }

    [RelayCommand]
    public async Task ActivateLicenseAsync()
    {
        // A blank key is ignored with no status message.
        if (string.IsNullOrWhiteSpace(LicenseKeyInput)) return;
        var success = await _licenseService.ActivateLicenseAsync(LicenseKeyInput);
        if (success)
        {
            LicenseStatus = "Pro Edition (Activated)";
            StatusMessage = "License successfully activated!";
        }
        else
        {
            StatusMessage = "Invalid license key.";
        }
    }

    [RelayCommand]
    public async Task RemoveExclusionAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The service removal runs first. If it throws, the path stays in the displayed list.
        await _settingsService.RemoveCustomExclusionAsync(path);
        CustomExclusions.Remove(path);
        StatusMessage = $"Removed exclusion '{path}'.";
    }

    [RelayCommand]
    public async Task AddExclusionAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        await _settingsService.AddCustomExclusionAsync(path);
        // The path is also registered with the safety engine right away. The Contains check keeps
        // a repeated add from showing the path twice.
        _safetyEngine.RegisterCustomExclusion(path);
        if (!CustomExclusions.Contains(path)) CustomExclusions.Add(path);
        StatusMessage = $"Added exclusion '{path}'.";
    }
}
