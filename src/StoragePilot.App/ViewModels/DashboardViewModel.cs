/*
 * Refreshes the storage overview screen. One command lists the drives, totals the cleanup
 * candidates by risk and category, asks the recommendation engine for a health score and a list of
 * recommendations, and then picks one headline action. LoadDashboardAsync creates a
 * CancellationTokenSource for each refresh and CancelScan reads it, so cancelling only has an
 * effect while a refresh is running. The Formatted* strings are derived from the byte totals and
 * are re-announced only at the end of a successful refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.App.ViewModels;

public partial class DashboardViewModel : BaseViewModel
{
    private readonly IDriveScanner _driveScanner;
    private readonly ICleanupEngine _cleanupEngine;
    private readonly IRecommendationEngine _recommendationEngine;
    private readonly ILogger<DashboardViewModel> _logger;

    /// <summary>
    /// Set at the start of each refresh, then disposed and nulled in its finally block, so null
    /// means no refresh is running.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    [ObservableProperty]
    private long _totalCapacityBytes;

    [ObservableProperty]
    private long _totalUsedBytes;

    [ObservableProperty]
    private long _totalFreeBytes;

    [ObservableProperty]
    private long _potentiallyRecoverableBytes;

    [ObservableProperty]
    private long _safeCleanupBytes;

    [ObservableProperty]
    private long _developerStorageBytes;

    [ObservableProperty]
    private long _recycleBinBytes;

    [ObservableProperty]
    private long _temporaryFilesBytes;

    public ObservableCollection<DriveInfoModel> Drives { get; } = new();
    public ObservableCollection<RecommendationItem> Recommendations { get; } = new();

    /// <summary>
    /// These getters do not notify on their own when a total changes; LoadDashboardAsync raises
    /// PropertyChanged for each one by name, so any new Formatted property needs a matching call
    /// there.
    /// </summary>
    public string FormattedTotalCapacity => DriveInfoModel.FormatBytes(TotalCapacityBytes);
    public string FormattedTotalUsed => DriveInfoModel.FormatBytes(TotalUsedBytes);
    public string FormattedTotalFree => DriveInfoModel.FormatBytes(TotalFreeBytes);
    public string FormattedPotentiallyRecoverable => DriveInfoModel.FormatBytes(PotentiallyRecoverableBytes);
    public string FormattedSafeCleanup => DriveInfoModel.FormatBytes(SafeCleanupBytes);
    public string FormattedDeveloperStorage => DriveInfoModel.FormatBytes(DeveloperStorageBytes);
    public string FormattedRecycleBin => DriveInfoModel.FormatBytes(RecycleBinBytes);
    public string FormattedTemporaryFiles => DriveInfoModel.FormatBytes(TemporaryFilesBytes);

    [ObservableProperty] private int _healthScore = 100;
    [ObservableProperty] private string _healthSummary = "Good";

    /// <summary>
    /// The label, category and recovery text match the last fallback in ApplyPrimaryRecommendation;
    /// the title and description differ, so the card before the first refresh does not look the
    /// same as a refresh that found nothing.
    /// </summary>
    [ObservableProperty] private string _recommendedActionTitle = "Start with a storage review";
    [ObservableProperty] private string _recommendedActionDescription = "Analyze what is using space, then decide what is worth reclaiming.";
    [ObservableProperty] private string _recommendedActionLabel = "Analyze storage";
    [ObservableProperty] private string _recommendedActionCategory = "Drive Space";
    [ObservableProperty] private string _recommendedRecoveryText = "No urgent cleanup detected";

    public ObservableCollection<string> PositiveFactors { get; } = new();
    public ObservableCollection<string> WarningFactors { get; } = new();
    public ObservableCollection<string> NegativeFactors { get; } = new();

    public DashboardViewModel(
        IDriveScanner driveScanner,
        ICleanupEngine cleanupEngine,
        IRecommendationEngine recommendationEngine,
        ILogger<DashboardViewModel> logger)
    {
        _driveScanner = driveScanner;
        _cleanupEngine = cleanupEngine;
        _recommendationEngine = recommendationEngine;
        _logger = logger;
        Title = "Overview";
    }

    [RelayCommand]
    public void CancelScan()
    {
        // Checking IsCancellationRequested keeps repeated clicks from logging again and resetting
        // the status message.
        if (_scanCts is not null && !_scanCts.IsCancellationRequested)
        {
            _logger.LogInformation("Cancellation requested by user");
            _scanCts.Cancel();
            StatusMessage = "Cancelling overview refresh...";
        }
    }

    [RelayCommand]
    public async Task LoadDashboardAsync()
    {
        // Returns at once if a refresh is already running, so _scanCts is never replaced while
        // another run still uses it.
        if (IsBusy) return;

        IsBusy = true;
        ProgressPercentage = 0;
        StatusMessage = "Refreshing storage overview...";

        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        // Only the drive scan reports progress; the cleanup scan is passed null, so the percentage
        // reflects drive enumeration only.
        var progress = new Progress<ScanProgress>(p =>
        {
            ProgressPercentage = p.Percentage;
            if (!string.IsNullOrWhiteSpace(p.StatusMessage))
                StatusMessage = p.StatusMessage;
        });

        try
        {
            _logger.LogInformation("Refreshing overview metrics");

            // 1. Drives only - no expensive folder analysis.
            var drives = await _driveScanner.GetDrivesAsync(progress, ct);
            Drives.Clear();
            foreach (var d in drives) Drives.Add(d);

            // These are plain sums over all drives, so two drives of 500 GB and 1 TB give a
            // capacity of 1.5 TB.
            TotalCapacityBytes = drives.Sum(d => d.TotalSizeBytes);
            TotalUsedBytes = drives.Sum(d => d.UsedSizeBytes);
            TotalFreeBytes = drives.Sum(d => d.FreeSpaceBytes);

            // Checked between stages so that a cancel during drive scanning stops the refresh
            // before the cleanup scan starts.
            ct.ThrowIfCancellationRequested();

            // 2. Lightweight cleanup roll-up.
            var cleanups = await _cleanupEngine.ScanAllAsync(null, ct);

            // The roll-ups overlap and need not add up. For example, a Safe UserTemp item of 200
            // MB plus a non-Safe RecycleBin item of 100 MB gives Safe 200 MB, Temporary 200 MB,
            // Recycle Bin 100 MB and Potentially Recoverable 300 MB.
            SafeCleanupBytes = cleanups
                .Where(c => c.RiskLevel == RiskLevel.Safe)
                .Sum(c => c.SizeBytes);

            TemporaryFilesBytes = cleanups
                .Where(c => c.Category is CleanupCategory.UserTemp or CleanupCategory.WindowsTemp)
                .Sum(c => c.SizeBytes);

            RecycleBinBytes = cleanups
                .Where(c => c.Category == CleanupCategory.RecycleBin)
                .Sum(c => c.SizeBytes);

            PotentiallyRecoverableBytes = cleanups.Sum(c => c.SizeBytes);

            // Developer storage is intentionally NOT derived from cleanup candidates.
            DeveloperStorageBytes = 0;

            // 3. Score using the latest cleanup data plus empty project data for the dashboard overview.
            var emptyProjects = new List<DeveloperProject>();

            // The score is computed from drives and cleanups only: it gets an empty project list
            // and null for the last argument.
            var score = _recommendationEngine.CalculateHealthScore(drives, cleanups, emptyProjects, null);
            HealthScore = score.Score;
            HealthSummary = score.Summary;

            // Each collection is cleared and refilled rather than replaced, because the properties
            // are get-only and the view binds to these instances.
            PositiveFactors.Clear();
            foreach (var factor in score.PositiveFactors) PositiveFactors.Add(factor);

            WarningFactors.Clear();
            foreach (var factor in score.WarningFactors) WarningFactors.Add(factor);

            NegativeFactors.Clear();
            foreach (var factor in score.NegativeFactors) NegativeFactors.Add(factor);

            ct.ThrowIfCancellationRequested();

            // 4. Recommendations are generated from the same lightweight dashboard inputs.
            var recommendations = await _recommendationEngine.GenerateRecommendationsAsync(
                drives,
                cleanups,
                emptyProjects,
                ct);

            Recommendations.Clear();
            foreach (var item in recommendations) Recommendations.Add(item);

            // This must run after PotentiallyRecoverableBytes is set, because its fallback branch
            // reads that total.
            ApplyPrimaryRecommendation(recommendations);

            OnPropertyChanged(nameof(FormattedTotalCapacity));
            OnPropertyChanged(nameof(FormattedTotalUsed));
            OnPropertyChanged(nameof(FormattedTotalFree));
            OnPropertyChanged(nameof(FormattedPotentiallyRecoverable));
            OnPropertyChanged(nameof(FormattedSafeCleanup));
            OnPropertyChanged(nameof(FormattedDeveloperStorage));
            OnPropertyChanged(nameof(FormattedTemporaryFiles));
            OnPropertyChanged(nameof(FormattedRecycleBin));

            // Progress reaches 100 only on success; a cancelled or failed run leaves the last
            // reported percentage.
            StatusMessage = "Overview updated.";
            ProgressPercentage = 100;
        }
        catch (OperationCanceledException)
        {
            // Values already set before the stop are kept, so after a cancel the screen can show
            // new drive totals next to older recommendations.
            _logger.LogInformation("Overview refresh cancelled.");
            StatusMessage = "Overview refresh cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh overview");
            StatusMessage = "Unable to refresh storage overview.";
        }
        finally
        {
            // Always cleared, even on failure, so a later CancelScan finds null and does nothing.
            _scanCts?.Dispose();
            _scanCts = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Picks the headline card in a fixed order: first the first item whose category is Drive
    /// Space, ignoring case; then the item with the largest recovery; then a generic review card
    /// when any bytes are recoverable; otherwise a calm default.
    /// </summary>
    private void ApplyPrimaryRecommendation(IReadOnlyList<RecommendationItem> recommendations)
    {
        var preferred = recommendations.FirstOrDefault(r =>
            string.Equals(r.Category, "Drive Space", StringComparison.OrdinalIgnoreCase));

        // OrderByDescending is stable, so when two items tie on recovery bytes, the one earlier in
        // the list wins.
        preferred ??= recommendations
            .OrderByDescending(r => r.PotentialRecoveryBytes)
            .FirstOrDefault();

        if (preferred is not null)
        {
            RecommendedActionTitle = preferred.Title;
            // A non-blank Reason is appended to the description after a single space.
            RecommendedActionDescription = string.IsNullOrWhiteSpace(preferred.Reason)
                ? preferred.Description
                : $"{preferred.Description} {preferred.Reason}";
            RecommendedActionLabel = string.IsNullOrWhiteSpace(preferred.ActionLabel)
                ? "Review"
                : preferred.ActionLabel;
            RecommendedActionCategory = preferred.Category;
            // A zero or negative recovery value shows "Review recommended" instead of a byte
            // amount.
            RecommendedRecoveryText = preferred.PotentialRecoveryBytes > 0
                ? $"{preferred.FormattedPotentialRecovery} identified"
                : "Review recommended";
            return;
        }

        // Reached only when the engine returned no recommendations at all.
        if (PotentiallyRecoverableBytes > 0)
        {
            RecommendedActionTitle = "Review recoverable storage";
            RecommendedActionDescription = "StoragePilot found items worth reviewing. Nothing will be removed from this page.";
            RecommendedActionLabel = "Review cleanup";
            RecommendedActionCategory = "Cleanup";
            RecommendedRecoveryText = $"{FormattedPotentiallyRecoverable} identified for review";
            return;
        }

        RecommendedActionTitle = "Storage looks under control";
        RecommendedActionDescription = "Use Analyze when you want a deeper look at folders, large files, or duplicates.";
        RecommendedActionLabel = "Analyze storage";
        RecommendedActionCategory = "Drive Space";
        RecommendedRecoveryText = "No urgent cleanup detected";
    }
}
