/*
 * Code-behind that connects a page's buttons to a shared view model. Browsing picks a folder and
 * stores it as the search directory. A per-project button confirms through a dialog before
 * cleaning that project. Both handlers report through the status message.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StoragePilot.App.Services;
using StoragePilot.App.ViewModels;
using CoreModels = StoragePilot.Core.Models;

namespace StoragePilot.App.Views;

public sealed partial class DeveloperPage : Page
{
    private readonly FolderPickerService _folderPicker;

    public DeveloperViewModel ViewModel { get; }

    public DeveloperPage()
    {
        // ViewModel is assigned before InitializeComponent so it is already set when the markup
        // loads.
        ViewModel = App.GetService<DeveloperViewModel>();
        _folderPicker = App.GetService<FolderPickerService>();
        InitializeComponent();
    }

    private async void OnBrowseFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var folderPath = await _folderPicker.PickFolderAsync(global::Windows.Storage.Pickers.PickerLocationId.ComputerFolder);
            // A null or blank path leaves the current search directory unchanged.
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                ViewModel.SearchDirectory = folderPath;
            }
        }
        catch (Exception ex)
        {
            ViewModel.StatusMessage = $"Unable to open the folder picker: {ex.Message}";
        }
    }

    private async void OnCleanProjectClicked(object sender, RoutedEventArgs e)
    {
        // The project comes from the clicked button's Tag, and clicks are ignored while the view
        // model is busy.
        if (sender is not Button button ||
            button.Tag is not CoreModels.DeveloperProject project ||
            ViewModel.IsBusy)
        {
            return;
        }

        // Close is the default button, so pressing Enter cancels instead of moving files.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Move rebuildable artifacts for {project.Name} to Bin?",
            Content = $"StoragePilot will revalidate {project.TargetArtifactPaths.Count} artifact path(s) and move supported items to Bin. Source code, project files, and lockfiles are not selected by this workflow.\n\nPotentially reclaimable: {project.FormattedReclaimableSize}",
            PrimaryButtonText = "Move to Bin",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.CleanProjectAsync(project);
            // The finished status is rewritten with an ordinal, case-sensitive replace so
            // "Recovery Vault" reads as "Bin".
            ViewModel.StatusMessage = ViewModel.StatusMessage.Replace("Recovery Vault", "Bin", StringComparison.Ordinal);
        }
    }
}
