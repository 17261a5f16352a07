/*
 * Edits and triggers automatic cleanup through AutomaticMaintenanceService. LoadAsync copies
 * stored options into the toggles, and CreateOptions turns the toggles back into an options object
 * for SaveAsync and RunNowAsync. The service's StateChanged event pushes running, progress, status
 * and last-run values to the UI thread. LoadAsync and the end of RunNowAsync read those same four
 * values directly. Because of this, the view matches the service even without an event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using StoragePilot.App.Services;
using StoragePilot.Core.Models;

namespace StoragePilot.App.ViewModels;

public partial class MaintenanceSettingsViewModel : BaseViewModel
{
    private readonly AutomaticMaintenanceService _maintenanceService;

    [ObservableProperty] private bool _automaticMaintenanceEnabled;
    /// <summary>
    /// 24 is one of IntervalOptions and only applies until LoadAsync overwrites it with the stored
    /// value.
    /// </summary>
    [ObservableProperty] private int _selectedIntervalHours = 24;
    [ObservableProperty] private bool _cleanStaleTemp = true;
    [ObservableProperty] private bool _cleanOldLogs = true;
    [ObservableProperty] private bool _cleanBrowserCache;
    [ObservableProperty] private bool _emptyRecycleBin;
    [ObservableProperty] private string _lastRunText = "Not run yet";

    /// <summary>
    /// Hours; 168 is one week (7 × 24).
    /// </summary>
    public IReadOnlyList<int> IntervalOptions { get; } = [6, 12, 24, 48, 168];

    public MaintenanceSettingsViewModel(AutomaticMaintenanceService maintenanceService)
    {
        _maintenanceService = maintenanceService;
        Title = "Automatic Maintenance";
        StatusMessage = "Automatic maintenance runs only while StoragePilot is open.";
        // The update is queued on the main window's dispatcher so bound properties change on the
        // UI thread; if the window or its queue is null, that update is skipped.
        _maintenanceService.StateChanged += (_, _) =>
            App.MainWindow?.DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                IsBusy = _maintenanceService.IsRunning;
                ProgressPercentage = _maintenanceService.ProgressPercentage;
                StatusMessage = _maintenanceService.StatusMessage;
                LastRunText = _maintenanceService.LastRunUtc?.ToLocalTime().ToString("g") ?? "Not run yet";
            });
    }

    /// <summary>
    /// Exceptions and cancellation from loading reach the caller, unlike the license view model,
    /// which catches them.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var options = await _maintenanceService.LoadOptionsAsync(ct);
        AutomaticMaintenanceEnabled = options.Enabled;
        SelectedIntervalHours = options.IntervalHours;
        CleanStaleTemp = options.CleanStaleTemp;
        CleanOldLogs = options.CleanOldLogs;
        CleanBrowserCache = options.CleanBrowserCache;
        EmptyRecycleBin = options.EmptyRecycleBin;
        IsBusy = _maintenanceService.IsRunning;
        ProgressPercentage = _maintenanceService.ProgressPercentage;
        StatusMessage = _maintenanceService.StatusMessage;
        LastRunText = _maintenanceService.LastRunUtc?.ToLocalTime().ToString("g") ?? "Not run yet";
    }

    /// <summary>
    /// Builds a snapshot of the current toggles, so saving and running use exactly what is on
    /// screen.
    /// </summary>
    public AutomaticMaintenanceOptions CreateOptions() => new()
    {
        Enabled = AutomaticMaintenanceEnabled,
        IntervalHours = SelectedIntervalHours,
        CleanStaleTemp = CleanStaleTemp,
        CleanOldLogs = CleanOldLogs,
        CleanBrowserCache = CleanBrowserCache,
        EmptyRecycleBin = EmptyRecycleBin
    };

    public async Task SaveAsync(CancellationToken ct = default)
    {
        await _maintenanceService.SaveOptionsAsync(CreateOptions(), ct);
        StatusMessage = AutomaticMaintenanceEnabled
            ? $"Automatic maintenance enabled every {SelectedIntervalHours} hours while StoragePilot is open."
            : "Automatic maintenance is turned off.";
    }

    public async Task RunNowAsync(CancellationToken ct = default)
    {
        // Blocks a second start while this view model or the service, through StateChanged,
        // reports a run in progress.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Starting automatic maintenance...";
        try
        {
            // Options are saved before the run, so the run uses the current selections, not the
            // last saved ones.
            await _maintenanceService.SaveOptionsAsync(CreateOptions(), ct);
            await _maintenanceService.RunNowAsync(ct);
        }
        finally
        {
            // IsBusy comes from the service rather than being set to false, so it stays true if
            // the service is still running.
            IsBusy = _maintenanceService.IsRunning;
            ProgressPercentage = _maintenanceService.ProgressPercentage;
            StatusMessage = _maintenanceService.StatusMessage;
            // When the service has no last-run time, the existing text is kept rather than reset
            // to "Not run yet".
            LastRunText = _maintenanceService.LastRunUtc?.ToLocalTime().ToString("g") ?? LastRunText;
        }
    }
}
