/*
 * Code-behind for the dashboard page: it takes its view model from the app's service lookup, loads
 * dashboard data once the page is loaded, and turns each button click into navigation by tag on
 * the main window.
 */
using Microsoft.UI.Xaml.Controls;
using StoragePilot.App.ViewModels;

namespace StoragePilot.App.Views;

public sealed partial class DashboardPage : Page
{
    public DashboardViewModel ViewModel { get; }

    public DashboardPage()
    {
        ViewModel = App.GetService<DashboardViewModel>();
        InitializeComponent();

        // The handler runs on every Loaded event, so the data is reloaded each time the page
        // enters the visual tree.
        Loaded += async (_, _) =>
        {
            await ViewModel.LoadDashboardAsync();
        };
    }

    private void OnRecommendedActionClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Unlisted or null categories fall through to "Cleanup", as "Recycle Bin" does.
        var tag = ViewModel.RecommendedActionCategory switch
        {
            "Drive Space" => "Drives",
            "Developer Storage" => "Developer",
            "Recycle Bin" => "Cleanup",
            "Temporary Files" => "Cleanup",
            _ => "Cleanup"
        };

        // If no main window exists, the click does nothing.
        App.MainWindow?.NavigateToTag(tag);
    }

    private void OnAnalyzeStorageClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        App.MainWindow?.NavigateToTag("Drives");
    }

    private void OnLargeFilesClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        App.MainWindow?.NavigateToTag("LargeFiles");
    }

    private void OnReviewCleanupClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        App.MainWindow?.NavigateToTag("Cleanup");
    }
}
