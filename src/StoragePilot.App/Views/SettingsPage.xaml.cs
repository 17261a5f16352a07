/*
 * Code-behind for the settings page. It resolves three view models from the app's service
 * container and loads them in turn each time the page loads. Saving or running maintenance first
 * shows a confirmation dialog, whose text is built from the maintenance view model's current
 * category flags, so unsaved toggles are reflected in it.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StoragePilot.App.ViewModels;

namespace StoragePilot.App.Views;

public sealed partial class SettingsPage : Page
{
    public SettingsViewModel ViewModel { get; }

    public MaintenanceSettingsViewModel Maintenance { get; }

    public LicenseSettingsViewModel License { get; }

    public SettingsPage()
    {
        ViewModel = App.GetService<SettingsViewModel>();
        Maintenance = App.GetService<MaintenanceSettingsViewModel>();
        License = App.GetService<LicenseSettingsViewModel>();
        InitializeComponent();

        // Each load is awaited before the next one starts. Because this runs on every Loaded
        // event, navigating back to the page reloads all three view models.
        Loaded += async (_, _) =>
        {
            await ViewModel.LoadSettingsAsync();
            await Maintenance.LoadAsync();
            await License.LoadAsync();
        };
    }

    private async void OnSaveMaintenanceClicked(object sender, RoutedEventArgs e)
    {
        // Consent is asked only when automatic maintenance is on, so turning it off saves without
        // a prompt. Any result other than Primary, such as Cancel or dismissing the dialog,
        // reloads the stored settings and discards the unsaved edits.
        if (Maintenance.AutomaticMaintenanceEnabled && await ShowMaintenanceConsentAsync("Enable automatic cleanup?", "Enable automatic cleanup") != ContentDialogResult.Primary)
        {
            await Maintenance.LoadAsync();
            return;
        }

        await Maintenance.SaveAsync();
    }

    private async void OnRunMaintenanceClicked(object sender, RoutedEventArgs e)
    {
        if (await ShowMaintenanceConsentAsync("Run cleanup now?", "Run cleanup now") == ContentDialogResult.Primary)
            await Maintenance.RunNowAsync();
    }

    private async Task<ContentDialogResult> ShowMaintenanceConsentAsync(string title, string primaryText)
    {
        var selectedCategories = new List<string>();
        if (Maintenance.CleanStaleTemp) selectedCategories.Add("stale temporary files older than 24 hours");
        if (Maintenance.CleanOldLogs) selectedCategories.Add("old temporary application logs");
        if (Maintenance.CleanBrowserCache) selectedCategories.Add("browser web cache");
        if (Maintenance.EmptyRecycleBin) selectedCategories.Add("Recycle Bin contents");
        var summary = selectedCategories.Count == 0
            ? "No cleanup categories are currently selected."
            : $"Selected: {string.Join(", ", selectedCategories)}.";
        // The note is added when either irreversible category is selected. For example, with only
        // CleanStaleTemp set it is empty.
        var permanence = Maintenance.EmptyRecycleBin || Maintenance.CleanBrowserCache
            ? "\n\nBrowser cache and Recycle Bin cleanup are permanent. Recycle Bin items cannot be restored by StoragePilot after it is emptied."
            : "";
        // Setting DefaultButton to Close makes Enter choose Cancel rather than confirm.
        return await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = $"{summary}\n\nAutomatic maintenance only processes allowlisted Safe items and revalidates every target before deletion. Windows Prefetch is never cleaned. This scheduler runs only while StoragePilot is open.{permanence}",
            PrimaryButtonText = primaryText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync();
    }
}
