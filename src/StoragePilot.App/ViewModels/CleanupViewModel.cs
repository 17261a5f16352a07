/*
 * Drives the cleanup screen by asking the cleanup engine for candidates, holding them in a master
 * list, and showing a risk-filtered view of that list for selection. It then runs cleanup on the
 * selected items and rescans. Selection totals are always computed over the master list, so items
 * hidden by the filter still count. IsBusy lets only one scan or cleanup run at a time. The
 * cancellation source exists only while one of them runs, which lets CancelOperation reach it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using System.Collections.ObjectModel;

namespace StoragePilot.App.ViewModels;

public partial class CleanupViewModel : BaseViewModel
{
    private readonly ICleanupEngine _cleanupEngine;
    private readonly ISafetyEngine _safetyEngine;
    private readonly ILogger<CleanupViewModel> _logger;
    /// <summary>
    /// Master list from the last successful scan, and the source for selection, totals and cleanup.
    /// CleanupCandidates holds the same item instances, so selecting an item in the view changes it
    /// here too.
    /// </summary>
    private readonly List<CleanupItem> _allCandidates = new();
    /// <summary>
    /// Created at the start of a scan or cleanup and disposed and set to null in its finally block.
    /// Between operations it is null, so CancelOperation does nothing.
    /// </summary>
    private CancellationTokenSource? _operationCts;

    [ObservableProperty]
    private long _selectedBytes;

    [ObservableProperty]
    private long _totalPotentialBytes;

    [ObservableProperty]
    private int _selectedCount;

    [ObservableProperty]
    private bool _hasSelection;

    /// <summary>True after a cleanup run completes (success or partial).</summary>
    [ObservableProperty]
    private bool _hasCompletedSession;

    /// <summary>Last cleanup session outcome for the in-app result banner.</summary>
    [ObservableProperty]
    private CleanupSessionSummary? _lastSessionSummary;

    /// <summary>Formatted selected bytes for display — derived from SelectedBytes.</summary>
    public string FormattedSelectedBytes => DriveInfoModel.FormatBytes(SelectedBytes);

    /// <summary>Formatted total potential bytes for display — derived from TotalPotentialBytes.</summary>
    public string FormattedTotalPotentialBytes => DriveInfoModel.FormatBytes(TotalPotentialBytes);

    /// <summary>
    /// Bound view of the master list, rebuilt in full by ApplyFilter each time the filter or the
    /// master list changes.
    /// </summary>
    public ObservableCollection<CleanupItem> CleanupCandidates { get; } = new();

    [ObservableProperty]
    private bool _useQuarantine = true;

    [ObservableProperty]
    private string _filterRisk = "All";

    /// <summary>
    /// These strings must match the comparisons in ApplyFilter exactly. "All", or any value that
    /// matches none of them, shows every item.
    /// </summary>
    public IReadOnlyList<string> RiskFilterOptions { get; } = new[] { "All", "Safe", "Low Risk", "Review" };

    public CleanupViewModel(
        ICleanupEngine cleanupEngine,
        ISafetyEngine safetyEngine,
        ILogger<CleanupViewModel> logger)
    {
        _cleanupEngine = cleanupEngine;
        _safetyEngine = safetyEngine;
        _logger = logger;
        Title = "Safe Cleanup";
    }

    /// <summary>
    /// Cancels the current cleanup scan/execute operation.
    /// </summary>
    [RelayCommand]
    public void CancelOperation()
    {
        // Skipping an already-cancelled source stops a second click from overwriting the status
        // again.
        if (_operationCts != null && !_operationCts.IsCancellationRequested)
        {
            _logger.LogInformation("Cancellation requested for cleanup operation");
            _operationCts.Cancel();
            StatusMessage = "Cancelling operation...";
        }
    }

    [RelayCommand]
    public async Task ScanCleanupCandidatesAsync()
    {
        // Shares the IsBusy guard with ExecuteCleanupAsync, so a scan cannot start while a cleanup
        // runs, or the reverse.
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = "Looking for cleanup candidates...";
        HasCompletedSession = false;

        _operationCts = new CancellationTokenSource();
        var ct = _operationCts.Token;

        try
        {
            // Progress<T> posts callbacks to the context it was created on, so these property
            // updates run on the UI thread. A blank status leaves the previous message shown.
            var progress = new Progress<ScanProgress>(p =>
            {
                if (!string.IsNullOrWhiteSpace(p.StatusMessage))
                    StatusMessage = p.StatusMessage;
                ProgressPercentage = p.Percentage;
            });

            await ReloadCandidatesAsync(progress, ct);

            StatusMessage = _allCandidates.Count == 0
                ? "No supported cleanup candidates were found."
                : $"Found {_allCandidates.Count} cleanup candidates. Review the selection before reclaiming space.";
        }
        catch (OperationCanceledException)
        {
            // ReloadCandidatesAsync clears the master list only after the scan returns, so a
            // cancelled scan leaves the previous results in place, and this redraws them.
            ApplyFilter();
            StatusMessage = "Cleanup scan cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning cleanup candidates");
            StatusMessage = $"Unable to scan cleanup candidates: {ex.Message}";
        }
        finally
        {
            _operationCts?.Dispose();
            _operationCts = null;
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void ToggleItemSelection(CleanupItem item)
    {
        // A null parameter can arrive from a binding, and it is ignored.
        if (item is null) return;

        item.IsSelected = !item.IsSelected;
        RecalculateTotals();
    }

    /// <summary>
    /// For callers that change IsSelected directly, for example through a checkbox binding, so the
    /// totals catch up.
    /// </summary>
    public void RefreshSelectionTotals() => RecalculateTotals();

    [RelayCommand]
    public void SelectAll()
    {
        // Only the items visible under the current filter are selected, but RecalculateTotals
        // still counts selections hidden by the filter.
        foreach (var item in CleanupCandidates)
        {
            item.IsSelected = true;
        }

        RecalculateTotals();
    }

    [RelayCommand]
    public void DeselectAll()
    {
        foreach (var item in CleanupCandidates)
        {
            item.IsSelected = false;
        }

        RecalculateTotals();
    }

    [RelayCommand]
    public void SelectSafeOnly()
    {
        // Walks the master list, so it sets selection on items hidden by the filter too, and it
        // deselects every item that is not Safe.
        foreach (var item in _allCandidates)
        {
            item.IsSelected = item.RiskLevel == RiskLevel.Safe;
        }

        RecalculateTotals();
    }

    [RelayCommand]
    public async Task ExecuteCleanupAsync()
    {
        // Leaves without action when nothing is selected, even if the command is invoked.
        if (IsBusy || SelectedCount == 0) return;

        IsBusy = true;
        StatusMessage = UseQuarantine
            ? "Moving eligible items to Bin through the recovery-first cleanup pipeline..."
            : "Executing permanent cleanup for the confirmed selection...";

        _operationCts = new CancellationTokenSource();
        var ct = _operationCts.Token;

        try
        {
            var progress = new Progress<ScanProgress>(p =>
            {
                if (!string.IsNullOrWhiteSpace(p.StatusMessage))
                    StatusMessage = p.StatusMessage;
                ProgressPercentage = p.Percentage;
            });

            // Taken from the master list, so selected items hidden by the current filter are
            // cleaned as well.
            var selectedItems = _allCandidates.Where(i => i.IsSelected).ToList();
            var summary = await _cleanupEngine.ExecuteCleanupAsync(selectedItems, UseQuarantine, progress, ct);
            LastSessionSummary = summary;
            HasCompletedSession = true;
            // Rescans with no progress reporting, using the same token. A cancel here goes to the
            // cancel branch after the summary is already stored.
            await ReloadCandidatesAsync(null, ct);

            // With 5 successes, 1 locked and 2 skipped, issues is 3, which picks the second
            // message.
            var issues = summary.FailedCount + summary.LockedCount + summary.PermissionDeniedCount + summary.SkippedCount;
            StatusMessage = issues == 0
                ? $"Cleanup complete. Reclaimed {summary.FormattedBytesRecovered} across {summary.SuccessfulCount} item(s)."
                : $"Cleanup completed with {summary.SuccessfulCount} successful item(s) and {issues} item(s) skipped or needing attention.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Cleanup operation cancelled. Completed recoverable actions are reflected in Bin/history.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cleanup failed");
            StatusMessage = $"Cleanup could not complete: {ex.Message}";
        }
        finally
        {
            _operationCts?.Dispose();
            _operationCts = null;
            IsBusy = false;
        }
    }

    private async Task ReloadCandidatesAsync(IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // The list is replaced only after the scan succeeds, so an exception keeps the old
        // candidates.
        var candidates = await _cleanupEngine.ScanAllAsync(progress, ct);
        _allCandidates.Clear();
        _allCandidates.AddRange(candidates);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        CleanupCandidates.Clear();

        IEnumerable<CleanupItem> query = _allCandidates;

        if (FilterRisk == "Safe")
            query = query.Where(i => i.RiskLevel == RiskLevel.Safe);
        else if (FilterRisk == "Low Risk")
            query = query.Where(i => i.RiskLevel == RiskLevel.LowRisk);
        else if (FilterRisk == "Review")
            query = query.Where(i => i.RiskLevel == RiskLevel.Review);

        foreach (var item in query)
        {
            CleanupCandidates.Add(item);
        }

        RecalculateTotals();
    }

    private void RecalculateTotals()
    {
        // For items of 100, 200 and 300 bytes with the first and third selected, this gives
        // SelectedBytes 400, TotalPotentialBytes 600 and SelectedCount 2.
        SelectedBytes = _allCandidates.Where(i => i.IsSelected).Sum(i => i.SizeBytes);
        TotalPotentialBytes = _allCandidates.Sum(i => i.SizeBytes);
        SelectedCount = _allCandidates.Count(i => i.IsSelected);
        HasSelection = SelectedCount > 0;

        // Notify dependent formatted properties
        OnPropertyChanged(nameof(FormattedSelectedBytes));
        OnPropertyChanged(nameof(FormattedTotalPotentialBytes));
    }

    /// <summary>
    /// Hook that the toolkit calls when FilterRisk changes, so picking a new filter rebuilds the
    /// visible list at once.
    /// </summary>
    partial void OnFilterRiskChanged(string value) => ApplyFilter();
}
