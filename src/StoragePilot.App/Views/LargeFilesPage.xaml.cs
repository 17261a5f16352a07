/*
 * Code-behind for a page that lists large files. It gets its view model and folder picker from the
 * app's service container and passes button clicks on to the view model. Each row button carries
 * its file item in Tag. Moving a file to Bin asks for confirmation first, and the request is
 * dropped while the view model is busy.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StoragePilot.App.Services;
using StoragePilot.App.ViewModels;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;
using Windows.Storage.Pickers;

namespace StoragePilot.App.Views;

public sealed partial class LargeFilesPage : Page
{
    public LargeFilesViewModel ViewModel { get; }
    private readonly FolderPickerService _folderPicker;

    public LargeFilesPage()
    {
        // Set before InitializeComponent, so ViewModel already exists when the markup loads.
        ViewModel = App.GetService<LargeFilesViewModel>();
        _folderPicker = App.GetService<FolderPickerService>();
        this.InitializeComponent();
    }

    private async void OnBrowseFolderClicked(object sender, RoutedEventArgs e)
    {
        // An async void handler has no caller to observe its exceptions, so picker failures are
        // caught here and shown as a status message.
        try
        {
            var selectedFolder = await _folderPicker.PickFolderAsync(PickerLocationId.ComputerFolder);
            // A cancelled or blank pick leaves the current search path unchanged.
            if (!string.IsNullOrWhiteSpace(selectedFolder))
            {
                ViewModel.SearchPath = selectedFolder;
            }
        }
        catch (Exception ex)
        {
            ViewModel.StatusMessage = "Unable to open the folder picker: " + ex.Message;
        }
    }

    private void OnRevealClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is LargeFileItem item)
        {
            ViewModel.RevealInExplorer(item);
        }
    }

    private async void OnQuarantineClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is LargeFileItem item && !ViewModel.IsBusy)
        {
            // The default button is Close, so pressing Enter cancels the move.
            var dialog = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = "Move this file to Bin?",
                Content = $"{item.FileName}\n{item.FullPath}\n\nSize: {item.FormattedSize}\n\nStoragePilot will revalidate the file before moving it. If successful, it can be restored from Bin until you permanently delete it.",
                PrimaryButtonText = "Move to Bin",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            // Only the primary button moves the file; Cancel or dismissing the dialog does
            // nothing.
            if (result == ContentDialogResult.Primary)
            {
                await ViewModel.QuarantineItemAsync(item);
            }
        }
    }
}
