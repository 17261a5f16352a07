/*
 * Code-behind for a WinUI page that turns button clicks into view-model calls. Each row handler
 * reads its item from the clicked button's Tag. The clean and uninstall handlers build a
 * description and pass it to ConfirmAsync before calling the view model. They also return early
 * while ViewModel.IsBusy is set.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StoragePilot.App.ViewModels;
using StoragePilot.Core.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace StoragePilot.App.Views;

public sealed partial class SpaceInsightsPage : Page
{
    public SpaceInsightsViewModel ViewModel { get; }

    public SpaceInsightsPage()
    {
        // Assigned ahead of InitializeComponent, so markup that binds to ViewModel during
        // initialization already sees a value.
        ViewModel = App.GetService<SpaceInsightsViewModel>();
        InitializeComponent();
    }

    private void OnOpenLocationClicked(object sender, RoutedEventArgs e)
    {
        // The property pattern ignores clicks whose sender is not a Button or whose Tag is not a
        // StorageInsight.
        if (sender is Button { Tag: StorageInsight insight })
        {
            ViewModel.OpenLocation(insight);
        }
    }

    private void OnCopyCommandClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string command })
        {
            ViewModel.CopyCommand(command);
        }
    }

    private async void OnCleanClicked(object sender, RoutedEventArgs e)
    {
        // IsBusy is checked before the dialog opens, so clicking during a running clean shows no
        // dialog.
        if (sender is not Button { Tag: StorageInsight insight } || ViewModel.IsBusy)
        {
            return;
        }

        var size = insight.FormattedSize;
        // Counts paths, not files. For example, an insight with two paths reads "2 location(s)".
        var locations = insight.Paths.Count;
        var confirmed = await ConfirmAsync(
            title: $"Clean {insight.Title}?",
            content: $"{size} in {locations} location(s) will be permanently deleted.\n\n" +
                     $"If removed: {insight.IfRemoved}\n\n" +
                     "These files rebuild automatically, so they are not moved to the Bin. " +
                     "Files that are in use, contain protected files or are links are skipped. " +
                     "Close the app first for the best result.",
            primaryText: "Delete permanently");

        if (confirmed)
        {
            // CleanAsync takes a collection, so a single insight is wrapped in a one-element
            // array.
            await ViewModel.CleanAsync(new[] { insight });
        }
    }

    private async void OnCleanAllSafeClicked(object sender, RoutedEventArgs e)
    {
        var items = ViewModel.CleanableSafeItems;
        // An empty list or a busy view model ends here with a status message and no dialog.
        if (items.Count == 0 || ViewModel.IsBusy)
        {
            ViewModel.StatusMessage = "There are no safe caches to clean right now.";
            return;
        }

        // The total sums every item, including those beyond the eight that are listed.
        var total = DriveInfoModel.FormatBytes(items.Sum(i => i.SizeBytes));
        var lines = string.Join("\n", items.Take(8).Select(i => $"•  {i.Title} ({i.FormattedSize})"));
        // With 11 items, the dialog shows eight bullets and then "and 3 more".
        if (items.Count > 8)
        {
            lines += $"\n•  and {items.Count - 8} more";
        }

        var confirmed = await ConfirmAsync(
            title: $"Clean {items.Count} safe caches?",
            content: $"{total} will be permanently deleted:\n\n{lines}\n\n" +
                     "These are caches that rebuild themselves; your files, settings and sign-ins are not affected. " +
                     "Items that are in use are skipped.",
            primaryText: "Delete permanently");

        if (confirmed)
        {
            await ViewModel.CleanAsync(items);
        }
    }

    private async void OnUninstallClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AppStorageFootprint footprint } || ViewModel.IsBusy)
        {
            return;
        }

        var app = footprint.App;
        // Only an exact "Store" source gets the in-place removal text; any other value gets the
        // uninstaller wording and the "Open uninstaller" button.
        var detail = app.Source == "Store"
            ? $"{app.Name} will be removed for your account now, together with its app data ({footprint.FormattedData})."
            : $"StoragePilot will open {app.Name}'s own uninstaller. It will ask you to confirm and may ask for administrator permission.\n\nUninstallers often keep app data folders; check this page again afterwards.";

        if (app.IsSharedComponent)
        {
            detail += "\n\nWarning: this looks like a runtime, SDK or driver. Other programs may stop working without it.";
        }

        var confirmed = await ConfirmAsync(
            title: $"Uninstall {app.Name}?",
            content: detail,
            primaryText: app.Source == "Store" ? "Uninstall" : "Open uninstaller");

        if (confirmed)
        {
            await ViewModel.UninstallAsync(footprint);
        }
    }

    private async void OnOpenAppsSettingsClicked(object sender, RoutedEventArgs e)
    {
        // Catching here keeps the exception from escaping this async void handler, where it could
        // not be awaited by any caller, and shows it as a status message instead.
        try
        {
            await ViewModel.OpenInstalledAppsSettingsAsync();
        }
        catch (Exception ex)
        {
            ViewModel.StatusMessage = $"Unable to open Windows Settings: {ex.Message}";
        }
    }

    private async Task<bool> ConfirmAsync(string title, string content, string primaryText)
    {
        // XamlRoot ties the dialog to this page's window. MaxHeight makes long text scroll.
        // DefaultButton Close makes Enter choose Cancel.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new ScrollViewer
            {
                MaxHeight = 360,
                Content = new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap }
            },
            PrimaryButtonText = primaryText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        // Returns true only for the primary button. Cancel, Escape and any other dismissal give
        // false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
