/*
 * Code-behind for the Bin recovery page that hands restore, review and delete actions on
 * QuarantineItem rows to RecoveryViewModel and puts a ContentDialog confirmation or explanation
 * around them. Row buttons carry their item in Tag, and handlers return early when the Tag is not
 * an item or the view model reports IsBusy. Selection lives in the BinItemsList control, not the
 * view model, so after each action UpdateSelectionUi reads the current selection again to refresh
 * counts, total size and button enablement. Both batch deletions go through
 * ConfirmBatchDeleteAsync, which builds their shared warning text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StoragePilot.App.ViewModels;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.App.Views;

public sealed partial class RecoveryPage : Page
{
    public RecoveryViewModel ViewModel { get; }

    public RecoveryPage()
    {
        // Resolved from the app's service container before InitializeComponent, so the property is
        // already set when the markup is initialized.
        ViewModel = App.GetService<RecoveryViewModel>();
        InitializeComponent();

        // UpdateSelectionUi runs only after the bin load finishes, so Delete All enablement
        // reflects the freshly loaded QuarantinedItems count.
        Loaded += async (_, _) =>
        {
            await ViewModel.LoadBinAsync();
            UpdateSelectionUi();
        };
    }

    private async void OnRestoreClicked(object sender, RoutedEventArgs e)
    {
        // The property pattern accepts only a Button whose Tag is a QuarantineItem. The IsBusy
        // check keeps a second operation from starting while one is still running.
        if (sender is not Button { Tag: QuarantineItem item } || ViewModel.IsBusy)
        {
            return;
        }

        var result = await ViewModel.RestoreItemAsync(item);
        // The selection UI is refreshed before any dialog opens, so counts already reflect the
        // restore outcome while the dialog is shown.
        UpdateSelectionUi();

        // Only the Collision and Corrupted statuses open a dialog here. Every other status returns
        // without further UI from this handler.
        if (result.Status == RecoveryRestoreStatus.Collision)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "The original location is already occupied",
                Content =
                    "StoragePilot did not overwrite anything.\n\n" +
                    "Existing location:\n" +
                    result.DestinationPath +
                    "\n\nMove or rename the current file/folder in Explorer, then try Restore again. The Bin copy will remain available until you decide what to do.",
                PrimaryButtonText = "Show existing item",
                CloseButtonText = "Keep Bin copy",
                DefaultButton = ContentDialogButton.Close,
            };

            var dialogResult = await dialog.ShowAsync();
            // The primary button highlights the occupying item at DestinationPath. Closing the
            // dialog does nothing, which leaves the Bin copy in place.
            if (dialogResult == ContentDialogResult.Primary)
            {
                ShellLauncher.HighlightFile(result.DestinationPath);
            }
        }
        else if (result.Status == RecoveryRestoreStatus.Corrupted)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "This Bin item could not pass integrity verification",
                Content =
                    "The destination was not created. StoragePilot marked the item as Corrupted and will not pretend that restore succeeded. Keep the Bin data until you have reviewed your backups or diagnostics.",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
            };

            await dialog.ShowAsync();
        }
    }

    private async void OnReviewPendingClicked(object sender, RoutedEventArgs e)
    {
        // Unlike restore, this handler also requires IsPending, so the button does nothing for
        // items that are not in the interrupted state.
        if (sender is not Button { Tag: QuarantineItem item } || ViewModel.IsBusy || !item.IsPending)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Review interrupted Bin item",
            Content =
                "StoragePilot found both the current original and a protected Bin copy after an interrupted operation.\n\n" +
                "Original:\n" +
                item.OriginalPath +
                "\n\nSafest option: keep both until you are certain the original is complete.\n\n" +
                "If you choose 'Keep current original', StoragePilot will permanently delete only the extra Pending Bin copy. It will not modify the current original.",
            PrimaryButtonText = "Keep current original",
            CloseButtonText = "Keep both for now",
            DefaultButton = ContentDialogButton.Close,
        };

        var result = await dialog.ShowAsync();
        // Any result other than Primary, including the close button, keeps both copies and skips
        // the view model call.
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // The status message is set only when the call reports success. The selection refresh
        // below runs either way.
        if (await ViewModel.KeepOriginalAndDiscardPendingCopyAsync(item))
        {
            ViewModel.StatusMessage = "Kept the current original and deleted only the extra Pending Bin copy.";
        }

        UpdateSelectionUi();
    }

    private async void OnDeleteExpiredClicked(object sender, RoutedEventArgs e)
    {
        // ExpiredCount must be positive, since the dialog text is built from that count.
        if (ViewModel.IsBusy || ViewModel.ExpiredCount <= 0)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete expired Bin items permanently?",
            Content =
                $"{ViewModel.ExpiredCount} active Bin item(s) are past their retention date.\n\n" +
                "Expiry is advisory: StoragePilot has not deleted them automatically. Continuing permanently removes those encrypted Bin copies. This cannot be undone by StoragePilot.",
            PrimaryButtonText = "Delete expired items",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await ViewModel.DeleteExpiredBinItemsAsync();
        // The selection is cleared after deletion because the selected rows may no longer exist.
        BinItemsList.SelectedItems.Clear();
        UpdateSelectionUi();
    }

    private async void OnPurgeClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: QuarantineItem item } || ViewModel.IsBusy)
        {
            return;
        }

        // Pending is checked before Corrupted, so an item flagged as both gets the Pending
        // warning. Only items that are neither get the recovery-path warning.
        var reason = item.IsPending
            ? "This item is Pending after an interrupted operation. Review it first unless you are certain this extra Bin copy is no longer needed."
            : item.IsCorrupted
                ? "This item is marked Corrupted. Deleting it removes the remaining Bin payload even though restore is unavailable."
                : "If the original no longer exists, deleting this Bin copy removes StoragePilot's recovery path.";

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete this Bin item permanently?",
            Content =
                $"{item.FileName}\n{item.OriginalPath}\n\n" +
                $"Size: {item.FormattedSize}\n" +
                $"State: {item.State}\n\n" +
                reason +
                "\n\nThis action cannot be undone by StoragePilot.",
            PrimaryButtonText = "Delete permanently",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await ViewModel.DeleteBinItemAsync(item);
        UpdateSelectionUi();
    }

    private void OnBinSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectionUi();
    }

    private void OnSelectAllClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsBusy)
        {
            return;
        }

        BinItemsList.SelectAll();
        UpdateSelectionUi();
    }

    private void OnClearSelectionClicked(object sender, RoutedEventArgs e)
    {
        BinItemsList.SelectedItems.Clear();
        UpdateSelectionUi();
    }

    private async void OnDeleteSelectedClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsBusy)
        {
            return;
        }

        // This takes a snapshot of the selection at click time. An empty selection exits before
        // any dialog is shown.
        var selected = GetSelectedItems();
        if (selected.Count == 0)
        {
            return;
        }

        if (!await ConfirmBatchDeleteAsync(selected, deleteAll: false))
        {
            return;
        }

        await ViewModel.DeleteBinItemsAsync(selected);
        BinItemsList.SelectedItems.Clear();
        UpdateSelectionUi();
    }

    private async void OnDeleteAllClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsBusy || ViewModel.QuarantinedItems.Count == 0)
        {
            return;
        }

        // This copy only feeds the confirmation summary. DeleteAllBinItemsAsync is called without
        // it.
        var items = ViewModel.QuarantinedItems.ToList();
        if (!await ConfirmBatchDeleteAsync(items, deleteAll: true))
        {
            return;
        }

        await ViewModel.DeleteAllBinItemsAsync();
        BinItemsList.SelectedItems.Clear();
        UpdateSelectionUi();
    }

    /// <summary>
    /// Shows the batch-delete dialog and returns true only when the user picks the primary button.
    /// The deleteAll flag changes just the title and button wording.
    /// </summary>
    private async Task<bool> ConfirmBatchDeleteAsync(
        IReadOnlyCollection<QuarantineItem> items,
        bool deleteAll)
    {
        // As an example, three items of 1, 2 and 3 bytes with one pending and none corrupted give
        // size 6 and produce "1 interrupted and 0 corrupted". When both counts are zero, no extra
        // warning is added.
        var size = items.Sum(item => item.SizeBytes);
        var pendingCount = items.Count(item => item.IsPending);
        var corruptedCount = items.Count(item => item.IsCorrupted);
        var extraWarning = pendingCount + corruptedCount > 0
            ? $"\n\nThis set includes {pendingCount} interrupted and {corruptedCount} corrupted item(s). Those Bin copies will also be removed."
            : string.Empty;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = deleteAll
                ? "Delete all Bin items permanently?"
                : "Delete selected Bin items permanently?",
            Content =
                $"{items.Count} item(s) • {DriveInfoModel.FormatBytes(size)}\n\n" +
                "This permanently removes the selected encrypted Bin copies. Files that still exist outside Bin are not modified, but any recovery path provided by these Bin copies will be lost." +
                extraWarning +
                "\n\nThis action cannot be undone by StoragePilot.",
            PrimaryButtonText = deleteAll
                ? "Delete all permanently"
                : "Delete selected permanently",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private List<QuarantineItem> GetSelectedItems()
    {
        // OfType keeps only QuarantineItem entries from the control's untyped SelectedItems, so
        // any other entry is silently skipped.
        return BinItemsList.SelectedItems
            .OfType<QuarantineItem>()
            .ToList();
    }

    /// <summary>
    /// Recomputes the selection count, formatted total size and the enabled state of both delete
    /// buttons from the list control and the view model.
    /// </summary>
    private void UpdateSelectionUi()
    {
        var selected = GetSelectedItems();
        SelectedCountText.Text = selected.Count.ToString();
        SelectedSizeText.Text = DriveInfoModel.FormatBytes(selected.Sum(item => item.SizeBytes));
        // Both delete buttons stay disabled while IsBusy is true, matching the early returns in
        // their click handlers.
        DeleteSelectedButton.IsEnabled = selected.Count > 0 && !ViewModel.IsBusy;
        DeleteAllButton.IsEnabled = ViewModel.QuarantinedItems.Count > 0 && !ViewModel.IsBusy;
    }
}
