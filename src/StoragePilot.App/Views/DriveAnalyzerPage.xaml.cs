/*
 * Code-behind for a drive analysis page that passes user actions to a view model taken from the
 * app's service container. Loading the page starts drive loading. The button handlers read the
 * clicked button's Tag and pass the directory node or path it holds to the view model. The browse
 * handler passes a picked folder on for analysis.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using StoragePilot.App.Services;
using StoragePilot.App.ViewModels;
using StoragePilot.Core.Models;
using Windows.Storage.Pickers;

namespace StoragePilot.App.Views;

public sealed partial class DriveAnalyzerPage : Page
{
    public DriveAnalyzerViewModel ViewModel { get; }

    private readonly FolderPickerService _folderPicker;

    public DriveAnalyzerPage()
    {
        // Both services are assigned before InitializeComponent, so ViewModel is already set while
        // the page's markup is built.
        ViewModel     = App.GetService<DriveAnalyzerViewModel>();
        _folderPicker = App.GetService<FolderPickerService>();
        InitializeComponent();
        Loaded += async (_, _) => await ViewModel.LoadDrivesAsync();
    }

    private async void OnBrowseFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            string path = await _folderPicker.PickFolderAsync(PickerLocationId.ComputerFolder);
            // A null, empty or whitespace-only result starts no analysis.
            if (!string.IsNullOrWhiteSpace(path))
                await ViewModel.AnalyzePathAsync(path);
        }
        catch (Exception ex)
        {
            // Because this handler is async void, the catch keeps picker failures inside it and
            // shows them as a status message.
            ViewModel.StatusMessage = $"Unable to open the folder picker: {ex.Message}";
        }
    }

    public async void OnDrillDownClicked(object sender, RoutedEventArgs e)
    {
        // Clicks from a button whose Tag is not a DirectoryNode are ignored.
        if (sender is Button btn && btn.Tag is DirectoryNode node)
            await ViewModel.DrillDownAsync(node);
    }

    public void OnOpenFolderClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string path)
            ViewModel.OpenInExplorer(path);
    }

    public void OnHighlightFileClicked(object sender, RoutedEventArgs e)
    {
        // This uses the same Tag pattern as opening a folder, but passes the path to highlight a
        // file instead.
        if (sender is Button btn && btn.Tag is string path)
            ViewModel.HighlightFileInExplorer(path);
    }
}
