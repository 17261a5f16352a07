/*
 * Code-behind for a duplicate review page that takes its view model and folder picker from the
 * app's service container and forwards button clicks to the view model. Most buttons carry their
 * target (a path, a copy or a group) in Tag, and clicks whose Tag has the wrong type are ignored.
 * The move action checks the state, asks for confirmation, then rewrites the resulting status
 * message.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StoragePilot.App.Services;
using StoragePilot.App.ViewModels;
using StoragePilot.Windows;
using Windows.Storage.Pickers;

namespace StoragePilot.App.Views;

public sealed partial class DuplicatesPage : Page
{
    private readonly FolderPickerService _folderPicker;

    public DuplicatesPage()
    {
        // ViewModel is assigned before InitializeComponent, so it is already set when the markup
        // loads.
        ViewModel = App.GetService<DuplicatesViewModel>();
        _folderPicker = App.GetService<FolderPickerService>();
        InitializeComponent();
    }

    public DuplicatesViewModel ViewModel { get; }

    private async void OnBrowseFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // A cancelled pick yields an empty or whitespace path, which leaves SearchPath
            // unchanged.
            var selectedFolder = await _folderPicker.PickFolderAsync(PickerLocationId.ComputerFolder);
            if (!string.IsNullOrWhiteSpace(selectedFolder))
            {
                ViewModel.SearchPath = selectedFolder;
            }
        }
        catch (Exception exception)
        {
            // An async void handler has no caller to catch errors, so failures are shown in the
            // status message instead.
            ViewModel.StatusMessage = $"Unable to open the folder picker: {exception.Message}";
        }
    }

    private void OnRevealFileClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string path } && !string.IsNullOrWhiteSpace(path))
        {
            ShellLauncher.HighlightFile(path);
        }
    }

    private void OnKeepCopyClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: DuplicateCopyReviewViewModel copy })
        {
            ViewModel.ChooseKeeper(copy);
        }
    }

    private void OnDuplicateSelectionChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.RefreshDuplicateSelection();
    }

    private void OnSelectOtherCopiesClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: DuplicateGroupReviewViewModel group })
        {
            ViewModel.SelectOtherCopies(group);
        }
    }

    private void OnClearDuplicateSelectionClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: DuplicateGroupReviewViewModel group })
        {
            ViewModel.ClearDuplicateSelection(group);
        }
    }

    private async void OnMoveSelectedDuplicatesClicked(object sender, RoutedEventArgs e)
    {
        // Clicks are dropped while the view model is busy or when the group reports no removal
        // selection.
        if (sender is not Button { Tag: DuplicateGroupReviewViewModel group } ||
            ViewModel.IsBusy ||
            !group.HasRemovalSelection)
        {
            return;
        }

        // The group's flag and its actual path list are checked separately, so both must show a
        // selection before anything moves.
        if (group.GetSelectedRemovalPaths().Count == 0)
        {
            return;
        }

        // DefaultButton is Close, so pressing Enter cancels rather than moving files.
        var confirmation = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Move selected duplicate copies to Bin?",
            Content = $"Keeping:\n{group.KeeperPath}\n\nMoving {group.SelectedRemovalCount} selected copy/copies ({group.FormattedSelectedRemoval}) to Bin.\n\nBefore anything moves, StoragePilot will re-hash the keeper and every selected copy with SHA-256. If the set changed after scanning, nothing will be moved. The keeper is never selected automatically.",
            PrimaryButtonText = "Move to Bin",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        if (await confirmation.ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.MoveSelectedCopiesToRecoveryAsync(group);
            // The status text from the move is reworded with an ordinal replace, so "Moved 2
            // copies to Recovery Vault" becomes "Moved 2 copies to Bin".
            ViewModel.StatusMessage = ViewModel.StatusMessage.Replace("Recovery Vault", "Bin", StringComparison.Ordinal);
        }
    }
}
