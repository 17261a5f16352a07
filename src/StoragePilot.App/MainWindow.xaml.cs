/*
 * Hosts a NavigationView shell that maps menu tags to pages in a content frame, and shows a shared
 * operation bar for background work. At construction the window applies the current brand, falling
 * back to fixed product text if that throws. It then subscribes to eight view models and the
 * maintenance service. Their change events are queued onto the window's dispatcher before the bar
 * is refreshed. The bar shows the most recently updated busy view model, or maintenance when no
 * view model is busy, and its button reopens that task's page or the settings page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StoragePilot.App.Services;
using StoragePilot.App.ViewModels;
using StoragePilot.App.Views;
using StoragePilot.Core.Branding;
using StoragePilot.Core.Interfaces;

namespace StoragePilot.App;

/// <summary>Main window with Windows 11 NavigationView shell.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pairs a view model with the tag used to reopen its page and the title shown in the operation
    /// bar.
    /// </summary>
    private sealed class TrackedViewModel
    {
        public TrackedViewModel(BaseViewModel viewModel, string navigationTag, string fallbackTitle)
        {
            ViewModel = viewModel;
            NavigationTag = navigationTag;
            FallbackTitle = fallbackTitle;
        }

        public BaseViewModel ViewModel { get; }
        public string NavigationTag { get; }
        public string FallbackTitle { get; }
        /// <summary>
        /// Starts at DateTime.MinValue, so a busy view model that has never raised a tracked change
        /// sorts after any that has.
        /// </summary>
        public DateTime LastUpdatedUtc { get; set; } = DateTime.MinValue;
    }

    private readonly List<TrackedViewModel> _trackedViewModels = [];
    private AutomaticMaintenanceService? _maintenanceService;
    /// <summary>
    /// Set by RefreshOperationBar for OpenOperationButton_Click; when the maintenance flag is true,
    /// it wins over the tag.
    /// </summary>
    private string? _currentOperationTag;
    private bool _currentOperationIsMaintenance;

    public MainWindow()
    {
        // Built before the try so the catch block can write to the same log.
        var startupLog = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StoragePilot", "startup.log");
        try
        {
            System.IO.File.AppendAllText(startupLog, $"[{DateTime.UtcNow}] MainWindow constructor starting\n");

            InitializeComponent();

            try
            {
                // Any failure here is swallowed and fixed product text is used, so the window
                // still opens without branding.
                var brands = App.GetService<IBrandService>();
                ApplyBrand(brands.CurrentBrand);
                // Later brand changes are applied through the dispatcher queue; the
                // null-conditional skips the update when there is no DispatcherQueue.
                brands.BrandChanged += (_, brand) => DispatcherQueue?.TryEnqueue(() => ApplyBrand(brand));
            }
            catch
            {
                Title = "StoragePilot — Storage intelligence & safe cleanup";
                BrandProductName.Text = "StoragePilot";
                BrandTagline.Text = "Storage intelligence & safe cleanup";
            }

            // Must follow InitializeComponent, because the first refresh writes to OperationBar
            // and its child elements.
            InitializeOperationTracking();

            System.IO.File.AppendAllText(startupLog, $"[{DateTime.UtcNow}] MainWindow InitializeComponent finished\n");
        }
        catch (Exception ex)
        {
            System.IO.File.AppendAllText(startupLog, $"[{DateTime.UtcNow}] MainWindow constructor exception: {ex}\n");
            throw;
        }
    }

    /// <summary>
    /// Selecting a matching menu item raises NavView_SelectionChanged, which does the navigation. A
    /// tag with no menu item goes straight to NavigateForTag, where an unknown tag does nothing.
    /// Matching here ignores case, but the switch in NavigateForTag does not: "dashboard" finds the
    /// Dashboard item, but on the fallback path only the exact tag works.
    /// </summary>
    public void NavigateToTag(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        var item = FindNavigationItem(NavView.MenuItems, tag);
        if (item is not null)
        {
            NavView.SelectedItem = item;
            return;
        }

        NavigateForTag(tag);
    }

    private void InitializeOperationTracking()
    {
        // These tags feed "Open task", so each one needs a matching case in NavigateForTag for the
        // button to reach its page.
        Track(App.GetService<DashboardViewModel>(), "Dashboard", "Checking storage");
        Track(App.GetService<DriveAnalyzerViewModel>(), "Drives", "Scanning storage");
        Track(App.GetService<SpaceInsightsViewModel>(), "Insights", "Analyzing space usage");
        Track(App.GetService<LargeFilesViewModel>(), "LargeFiles", "Finding large files");
        Track(App.GetService<CleanupViewModel>(), "Cleanup", "Cleaning selected files");
        Track(App.GetService<DeveloperViewModel>(), "Developer", "Checking developer files");
        Track(App.GetService<DuplicatesViewModel>(), "Duplicates", "Finding duplicate files");
        Track(App.GetService<RecoveryViewModel>(), "Recovery", "Updating Recovery Vault");

        _maintenanceService = App.GetService<AutomaticMaintenanceService>();
        _maintenanceService.StateChanged += (_, _) => DispatcherQueue?.TryEnqueue(RefreshOperationBar);

        // Initial refresh, so the bar reflects work that is already running when the window is
        // created.
        RefreshOperationBar();
    }

    private void Track(BaseViewModel viewModel, string navigationTag, string fallbackTitle)
    {
        var tracked = new TrackedViewModel(viewModel, navigationTag, fallbackTitle);
        _trackedViewModels.Add(tracked);
        // The lambda captures this entry, so its handler stamps the time on the right view model.
        viewModel.PropertyChanged += (_, args) => OnTrackedViewModelChanged(tracked, args);
    }

    private void OnTrackedViewModelChanged(TrackedViewModel tracked, PropertyChangedEventArgs args)
    {
        // Only these three properties affect the bar; other property changes neither stamp the
        // time nor trigger a refresh.
        if (args.PropertyName is nameof(BaseViewModel.IsBusy)
            or nameof(BaseViewModel.StatusMessage)
            or nameof(BaseViewModel.ProgressPercentage))
        {
            tracked.LastUpdatedUtc = DateTime.UtcNow;
            DispatcherQueue?.TryEnqueue(RefreshOperationBar);
        }
    }

    private void RefreshOperationBar()
    {
        // Newest update first: if Drives last reported at t=5s and Cleanup at t=3s while both are
        // busy, Drives becomes the primary task shown.
        var activeTracked = _trackedViewModels
            .Where(item => item.ViewModel.IsBusy)
            .OrderByDescending(item => item.LastUpdatedUtc)
            .ToList();

        var maintenanceRunning = _maintenanceService?.IsRunning == true;
        // Maintenance counts as one task; two busy view models plus running maintenance gives "3
        // tasks running", while a single task shows "Running in background".
        var activeCount = activeTracked.Count + (maintenanceRunning ? 1 : 0);

        if (activeCount == 0)
        {
            OperationBar.Visibility = Visibility.Collapsed;
            _currentOperationTag = null;
            _currentOperationIsMaintenance = false;
            return;
        }

        OperationBar.Visibility = Visibility.Visible;
        GlobalOperationCount.Text = activeCount > 1 ? $"{activeCount} tasks running" : "Running in background";

        // A busy view model takes precedence over maintenance for the title, status, progress and
        // button target.
        if (activeTracked.Count > 0)
        {
            var primary = activeTracked[0];
            var status = string.IsNullOrWhiteSpace(primary.ViewModel.StatusMessage)
                ? "Working in the background. You can keep using StoragePilot."
                : primary.ViewModel.StatusMessage;

            GlobalOperationTitle.Text = primary.FallbackTitle;
            GlobalOperationStatus.Text = status;
            ApplyProgress(primary.ViewModel.ProgressPercentage);
            _currentOperationTag = primary.NavigationTag;
            _currentOperationIsMaintenance = false;
            OpenOperationButton.Content = "Open task";
        }
        else
        {
            GlobalOperationTitle.Text = "Automatic storage maintenance";
            GlobalOperationStatus.Text = _maintenanceService?.StatusMessage ?? "Automatic maintenance is working in the background.";
            ApplyProgress(_maintenanceService?.ProgressPercentage ?? 0);
            _currentOperationTag = null;
            _currentOperationIsMaintenance = true;
            OpenOperationButton.Content = "Open settings";
        }
    }

    /// <summary>
    /// Zero or negative progress shows an indeterminate bar. Otherwise the value is clamped, so 40
    /// shows 40 and 140 shows 100.
    /// </summary>
    private void ApplyProgress(int progress)
    {
        if (progress <= 0)
        {
            GlobalOperationProgress.IsIndeterminate = true;
            GlobalOperationProgress.Value = 0;
            return;
        }

        GlobalOperationProgress.IsIndeterminate = false;
        GlobalOperationProgress.Value = Math.Clamp(progress, 0, 100);
    }

    private void OpenOperationButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOperationIsMaintenance)
        {
            // The maintenance case goes straight to the settings page, because it has no
            // navigation tag.
            NavigateToPage(typeof(SettingsPage));
            return;
        }

        if (!string.IsNullOrWhiteSpace(_currentOperationTag))
        {
            NavigateToTag(_currentOperationTag);
        }
    }

    private void ApplyBrand(ApplicationBrand brand)
    {
        Title = brand.GetWindowTitle();
        BrandProductName.Text = brand.ProductName;
        BrandTagline.Text = brand.Tagline;
    }

    private void NavView_Loaded(object sender, RoutedEventArgs e)
    {
        var startupLog = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StoragePilot", "startup.log");
        try
        {
            System.IO.File.AppendAllText(startupLog, $"[{DateTime.UtcNow}] NavView_Loaded starting\n");
            // Set default page.
            var dashboardItem = FindNavigationItem(NavView.MenuItems, "Dashboard");
            if (dashboardItem is not null)
            {
                NavView.SelectedItem = dashboardItem;
            }

            if (ContentFrame.Content is null)
            {
                ContentFrame.Navigate(typeof(DashboardPage));
            }
            System.IO.File.AppendAllText(startupLog, $"[{DateTime.UtcNow}] NavView_Loaded finished\n");
        }
        catch (Exception ex)
        {
            System.IO.File.AppendAllText(startupLog, $"[{DateTime.UtcNow}] NavView_Loaded exception: {ex}\n");
            throw;
        }
    }

    private void NavView_SelectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        var startupLog = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StoragePilot", "startup.log");
        try
        {
            if (args.IsSettingsSelected)
            {
                NavigateToPage(typeof(SettingsPage));
                return;
            }

            // Uses the selected container when there is one, else the selected item if it is
            // itself a NavigationViewItem; items without a string tag are ignored.
            if ((args.SelectedItemContainer as NavigationViewItem ?? args.SelectedItem as NavigationViewItem)?.Tag is string tag)
            {
                NavigateForTag(tag);
            }
        }
        catch (Exception ex)
        {
            System.IO.File.AppendAllText(startupLog, $"[{DateTime.UtcNow}] NavView_SelectionChanged exception: {ex}\n");
        }
    }

    private void NavigateForTag(string tag)
    {
        // Tags match case-sensitively; any tag not listed maps to null and causes no navigation.
        Type? pageType = tag switch
        {
            "Dashboard" => typeof(DashboardPage),
            "Drives" => typeof(DriveAnalyzerPage),
            "Insights" => typeof(SpaceInsightsPage),
            "LargeFiles" => typeof(LargeFilesPage),
            "Cleanup" => typeof(CleanupPage),
            "Developer" => typeof(DeveloperPage),
            "Duplicates" => typeof(DuplicatesPage),
            "Recovery" => typeof(RecoveryPage),
            _ => null
        };

        if (pageType is not null)
        {
            NavigateToPage(pageType);
        }
    }

    private void NavigateToPage(Type pageType)
    {
        // Skips navigating when the page is already shown, so selecting the current item again
        // does not add another frame navigation.
        if (ContentFrame.CurrentSourcePageType != pageType)
        {
            ContentFrame.Navigate(pageType);
        }
    }

    /// <summary>
    /// Depth-first, case-insensitive search through nested MenuItems that returns the first match.
    /// Entries that are not NavigationViewItem, such as headers or separators, are skipped, and the
    /// result is null when nothing matches.
    /// </summary>
    private static NavigationViewItem? FindNavigationItem(IEnumerable<object> items, string tag)
    {
        foreach (var item in items)
        {
            if (item is not NavigationViewItem container)
            {
                continue;
            }

            // Tag is compared through ToString, so a non-string tag whose text equals the search
            // value also matches.
            if (string.Equals(container.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                return container;
            }

            if (container.MenuItems.Count > 0)
            {
                var nested = FindNavigationItem(container.MenuItems, tag);
                if (nested is not null)
                {
                    return nested;
                }
            }
        }

        return null;
    }
}
