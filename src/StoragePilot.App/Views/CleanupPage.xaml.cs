/*
 * Lists cleanup candidates and confirms before running cleanup. The view model comes from the
 * app's service container, and the page starts a scan each time it loads. Checkbox changes are
 * copied onto the bound items, and the view model then recomputes its selection totals. Cleanup
 * runs only after a confirmation dialog, whose wording and default button depend on whether Bin
 * recovery is on.
 */
using CommunityToolkit.Mvvm.Input;
using StoragePilot.App.ViewModels;
using StoragePilot.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace StoragePilot.App.Views;

public sealed partial class CleanupPage : Page
{
    public CleanupViewModel ViewModel { get; }

    public CleanupPage()
    {
        ViewModel = App.GetService<CleanupViewModel>();
        InitializeComponent();
        // Loaded can fire again when the page is re-shown, so each load starts a fresh scan.
        Loaded += async (_, _) => await ViewModel.ScanCleanupCandidatesAsync();
    }

    private void OnCandidateSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: CleanupItem item } checkBox)
        {
            // An indeterminate (null) IsChecked counts as not selected.
            item.IsSelected = checkBox.IsChecked == true;
            ViewModel.RefreshSelectionTotals();
        }
    }

    private async void OnExecuteCleanupClicked(object sender, RoutedEventArgs e)
    {
        // Having no selection and having an operation already running both show the same prompt.
        if (!ViewModel.HasSelection || ViewModel.IsBusy)
        {
            ViewModel.StatusMessage = "Select at least one cleanup candidate first.";
            return;
        }

        var mode = ViewModel.UseQuarantine
            ? "Recoverable items will be moved to Bin first. Items that do not support Bin recovery keep their own permanent-action semantics."
            : "Bin recovery is turned off. Eligible items in this selection may be removed permanently and cannot be restored by StoragePilot.";

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = ViewModel.UseQuarantine
                ? "Move the selected items to Bin?"
                : "Permanently remove the selected storage?",
            Content = $"Selected: {ViewModel.SelectedCount} item(s) • {ViewModel.FormattedSelectedBytes}\n\n{mode}",
            PrimaryButtonText = ViewModel.UseQuarantine ? "Move to Bin" : "Delete permanently",
            CloseButtonText = "Cancel",
            DefaultButton = ViewModel.UseQuarantine ? ContentDialogButton.Primary : ContentDialogButton.Close
        };

        // Cancel or any other dismissal returns without changing anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await ViewModel.ExecuteCleanupAsync();
    }
}
