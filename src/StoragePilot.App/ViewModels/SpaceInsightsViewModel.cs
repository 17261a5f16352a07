using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;
using Windows.ApplicationModel.DataTransfer;

namespace StoragePilot.App.ViewModels;

/// <summary>
/// Drives the Space Insights page: finds the caches, build output and duplicate
/// downloads, groups them by how safe they are to remove, and hands the safe ones to
/// the cleanup engine.
/// </summary>
public partial class SpaceInsightsViewModel : BaseViewModel
{
    private readonly IStorageInsightsService _insightsService;
    private readonly ICleanupEngine _cleanupEngine;
    private readonly IAppUninstaller _appUninstaller;
    private readonly ILogger<SpaceInsightsViewModel> _logger;
    /// <summary>
    /// Analysis and cleaning share this token source. IsBusy keeps them from running at once, and
    /// Cancel reads it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Cache locations belong to no claiming feature, so the insight's identity in the
    /// cleanup engine is this fixed provider id.
    /// </summary>
    private const string KnownCacheProviderId = "KnownCacheProvider";

    /// <summary>How many applications the page lists, largest first.</summary>
    private const int MaxAppsShown = 40;

    /// <summary>Safe-to-delete locations, each carrying a Delete button.</summary>
    public ObservableCollection<StorageInsight> SafeItems { get; } = new();

    /// <summary>Locations that re-download or rebuild themselves, with their message.</summary>
    public ObservableCollection<StorageInsight> RedownloadItems { get; } = new();

    /// <summary>Locations the user should look at first rather than delete on sight.</summary>
    public ObservableCollection<StorageInsight> ReviewItems { get; } = new();

    /// <summary>Locations that must stay, reported so their size is not a mystery.</summary>
    public ObservableCollection<StorageInsight> LeaveAloneItems { get; } = new();

    /// <summary>Installed applications, largest footprint first.</summary>
    public ObservableCollection<AppStorageFootprint> Apps { get; } = new();

    /// <summary>True once at least one analysis has finished.</summary>
    [ObservableProperty]
    private bool _hasResults;

    /// <summary>Size of the safe group, formatted.</summary>
    [ObservableProperty]
    private string _safeTotal = "—";

    /// <summary>Size of the group that needs network access to recover, formatted.</summary>
    [ObservableProperty]
    private string _redownloadTotal = "—";

    /// <summary>Size of the group that needs a decision, formatted.</summary>
    [ObservableProperty]
    private string _reviewTotal = "—";

    /// <summary>Size Windows would get back if every cleanable item were removed, formatted.</summary>
    [ObservableProperty]
    private string _reclaimableTotal = "—";

    /// <summary>Headline sentence summarising the report.</summary>
    [ObservableProperty]
    private string _resultSummary = "Run an analysis to see what is using space on this PC and how to reclaim it.";

    public SpaceInsightsViewModel(
        IStorageInsightsService insightsService,
        ICleanupEngine cleanupEngine,
        IAppUninstaller appUninstaller,
        ILogger<SpaceInsightsViewModel> logger)
    {
        _insightsService = insightsService;
        _cleanupEngine = cleanupEngine;
        _appUninstaller = appUninstaller;
        _logger = logger;
        Title = "Space Insights";
    }

    /// <summary>The items the "Delete all safe items" button would remove.</summary>
    public IReadOnlyList<StorageInsight> CleanableSafeItems =>
        SafeItems.Where(i => i.CanClean).ToList();

    /// <summary>
    /// Deletes the given locations through the cleanup engine and reports what really
    /// came back.
    /// </summary>
    public async Task CleanAsync(IReadOnlyList<StorageInsight> insights)
    {
        var cleanable = insights.Where(i => i.CanClean).ToList();
        // Returns silently when busy or when nothing in the request can be cleaned. StatusMessage
        // is left as it was.
        if (IsBusy || cleanable.Count == 0) return;

        IsBusy = true;
        ProgressPercentage = 0;
        _cts = new CancellationTokenSource();

        // One CleanupItem per (insight, path): the engine reports freed bytes per item,
        // which lets a location that is partially removed count only what was really removed.
        var itemsByInsight = cleanable.ToDictionary(insight => insight, insight => insight.Paths
            .Select(path => new CleanupItem
            {
                Path = path,
                DisplayName = insight.Title,
                Category = insight.Rule.Kind == InsightKind.Downloads
                    ? CleanupCategory.Downloads
                    : insight.Rule.Kind == InsightKind.InstalledApps
                        ? CleanupCategory.UserTemp
                        : CleanupCategory.AppCache,
                RiskLevel = insight.Risk,
                Reason = insight.WhatItIs,
                Provider = KnownCacheProviderId,
                IsSelected = true,
                IsRecoverable = false,
                IsDirectory = true
            }).ToList());

        // Progress<T> posts to the context it was created on, so this updates bound properties on
        // the UI thread. A blank status does not wipe the current message.
        var progress = new Progress<ScanProgress>(p =>
        {
            if (!string.IsNullOrWhiteSpace(p.StatusMessage)) StatusMessage = p.StatusMessage;
            ProgressPercentage = p.Percentage;
        });

        try
        {
            // Deletion is permanent here, which matches IsRecoverable = false on every item.
            var summary = await _cleanupEngine.ExecuteCleanupAsync(
                itemsByInsight.Values.SelectMany(items => items).ToList(),
                useQuarantine: false,
                progress,
                _cts.Token);

            // ToDictionary throws on a duplicate ItemId, and that would land in the general catch
            // below.
            var freedById = summary.Results.ToDictionary(r => r.ItemId, r => r.BytesFreed);
            foreach (var (insight, items) in itemsByInsight)
            {
                // An item with no result counts as 0 bytes freed.
                var freed = items.Sum(item => freedById.TryGetValue(item.Id, out var value) ? value : 0L);
                // Lists are patched first, and the totals are then summed from the patched lists
                // rather than taken from the summary.
                ReplaceAfterClean(insight, freed);
            }
            RecalculateTotals();

            var failures = summary.Results.Where(r => !string.IsNullOrWhiteSpace(r.ErrorMessage))
                .Select(r => r.ErrorMessage!).Distinct().Take(2).ToList();
            StatusMessage = $"Freed {summary.FormattedBytesRecovered}." +
                            (failures.Count > 0 ? $" Some items were kept: {string.Join(" ", failures)}" : string.Empty);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Cleaning stopped. Items already removed stay removed; the rest are untouched.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Space Insights cache cleaning failed");
            StatusMessage = $"Cleaning could not finish: {ex.Message}";
        }
        finally
        {
            // Nulling the field after disposal makes a later Cancel a no-op instead of touching a
            // disposed source.
            _cts?.Dispose();
            _cts = null;
            ProgressPercentage = 0;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Removes one application and drops it from the list once its uninstaller has
    /// been launched.
    /// </summary>
    public async Task UninstallAsync(AppStorageFootprint footprint)
    {
        // Uninstalling does not set IsBusy, so this guard only blocks it while an analysis or
        // clean is running.
        if (IsBusy || !footprint.CanUninstall) return;
        try
        {
            var outcome = await _appUninstaller.UninstallAsync(footprint.App, CancellationToken.None);
            StatusMessage = outcome.Message;
            // Any status other than UninstallerLaunched leaves the app listed.
            if (outcome.Status == AppUninstallStatus.UninstallerLaunched) Apps.Remove(footprint);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Uninstall failed for {App}", footprint.Name);
            StatusMessage = $"Could not uninstall {footprint.Name}: {ex.Message}";
        }
    }

    /// <summary>
    /// Removes a cleaned location from its group, or shrinks what is left in it, so the
    /// page reflects the disk instead of the pre-clean report.
    /// </summary>
    private void ReplaceAfterClean(StorageInsight insight, long freed)
    {
        // Any risk other than Safe is looked up in RedownloadItems. An insight found in neither
        // list makes IndexOf return -1, and nothing changes.
        var target = insight.Risk == RiskLevel.Safe ? SafeItems : RedownloadItems;
        var index = target.IndexOf(insight);
        if (index < 0) return;

        // Math.Max guards against freed exceeding the recorded size. Example: 5 MB with 4.5 MB
        // freed leaves 0.5 MB, which is below 1,048,576, so the row is removed. 10 MB with 3 MB
        // freed becomes a 7 MB row.
        var remaining = Math.Max(0, insight.SizeBytes - freed);
        if (remaining < 1_048_576) // under 1 MB left: nothing worth listing
        {
            target.RemoveAt(index);
            return;
        }

        // Assigning through the indexer raises a Replace notification so the row redraws. The
        // rebuilt insight copies only these four members, and FileCount keeps its pre-clean value.
        target[index] = new StorageInsight
        {
            Rule = insight.Rule,
            Paths = insight.Paths,
            SizeBytes = remaining,
            FileCount = insight.FileCount
        };
    }

    private void RecalculateTotals()
    {
        var safeBytes = SafeItems.Sum(i => i.SizeBytes);
        var lowBytes = RedownloadItems.Sum(i => i.SizeBytes);
        SafeTotal = DriveInfoModel.FormatBytes(safeBytes);
        RedownloadTotal = DriveInfoModel.FormatBytes(lowBytes);
        ReviewTotal = DriveInfoModel.FormatBytes(ReviewItems.Sum(i => i.SizeBytes));
        // Reclaimable means safe plus redownload. Review items are never included.
        ReclaimableTotal = DriveInfoModel.FormatBytes(safeBytes + lowBytes);
        // CleanableSafeItems is computed on read and raises no notification of its own.
        OnPropertyChanged(nameof(CleanableSafeItems));
    }

    [RelayCommand]
    public async Task AnalyzeAsync()
    {
        if (IsBusy) return;

        IsBusy = true;
        ProgressPercentage = 0;
        StatusMessage = "Starting analysis...";
        _cts = new CancellationTokenSource();

        var progress = new Progress<ScanProgress>(p =>
        {
            if (!string.IsNullOrWhiteSpace(p.StatusMessage)) StatusMessage = p.StatusMessage;
            ProgressPercentage = p.Percentage;
        });

        try
        {
            var report = await _insightsService.AnalyzeAsync(
                new StorageInsightOptions(), progress, _cts.Token);

            Apply(report);
            // F0 rounds to whole seconds, so a run under half a second shows "0s".
            StatusMessage = $"Analysis finished in {report.Elapsed.TotalSeconds:F0}s.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Analysis cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Space Insights analysis failed");
            StatusMessage = $"Analysis could not finish: {ex.Message}";
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            ProgressPercentage = 0;
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void Cancel()
    {
        // The local copy ensures the null check and Cancel act on the same instance.
        var cts = _cts;
        if (cts is not null && !cts.IsCancellationRequested)
        {
            cts.Cancel();
            StatusMessage = "Cancelling...";
        }
    }

    /// <summary>
    /// Reveals one stored file in its Explorer window, or opens the folder for a directory.
    /// </summary>
    public void OpenLocation(StorageInsight insight)
    {
        // File rules get their primary path highlighted in Explorer. Everything else opens as a
        // folder.
        if (insight.Rule.TargetsFiles)
        {
            ShellLauncher.HighlightFile(insight.PrimaryPath);
            return;
        }

        ShellLauncher.OpenFolder(insight.PrimaryPath);
    }

    /// <summary>Opens a location directly.</summary>
    public void OpenFolder(string path) => ShellLauncher.OpenFolder(path);

    /// <summary>Puts a command on the clipboard without running it.</summary>
    public void CopyCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return;

        var package = new DataPackage();
        package.SetText(command);
        // Only the text format is placed on the clipboard. Blank commands were already rejected
        // above.
        Clipboard.SetContent(package);
        StatusMessage = $"Copied: {command}";
    }

    /// <summary>
    /// Opens Windows' installed-apps settings page.
    /// </summary>
    public async Task OpenInstalledAppsSettingsAsync()
    {
        await global::Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:appsfeatures"));
    }

    private void Apply(StorageInsightReport report)
    {
        // An insight whose risk is none of these four values appears in no group.
        Fill(SafeItems, report.Insights.Where(i => i.Risk == RiskLevel.Safe));
        Fill(RedownloadItems, report.Insights.Where(i => i.Risk == RiskLevel.LowRisk));
        Fill(ReviewItems, report.Insights.Where(i => i.Risk == RiskLevel.Review));
        Fill(LeaveAloneItems, report.Insights.Where(i => i.Risk == RiskLevel.Protected));
        // Only the first MaxAppsShown entries are shown, in the order the report supplies.
        Fill(Apps, report.Apps.Take(MaxAppsShown));

        // Here the totals come from the report. After cleaning they are recomputed from the list
        // contents instead.
        SafeTotal = DriveInfoModel.FormatBytes(report.SafeBytes);
        RedownloadTotal = DriveInfoModel.FormatBytes(report.LowRiskBytes);
        ReviewTotal = DriveInfoModel.FormatBytes(report.ReviewBytes);
        ReclaimableTotal = DriveInfoModel.FormatBytes(report.ReclaimableBytes);
        // ResultSummary is set only here, so it keeps the pre-clean figures after items are
        // deleted.
        ResultSummary = $"About {ReclaimableTotal} can be reclaimed without touching your files, across " +
                        $"{SafeItems.Count + RedownloadItems.Count} locations. " +
                        $"{ReviewItems.Count} more locations ({ReviewTotal}) are worth reviewing.";
        HasResults = true;
        OnPropertyChanged(nameof(CleanableSafeItems));
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}
