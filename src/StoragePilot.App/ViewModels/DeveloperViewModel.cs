/*
 * Scans a chosen folder for rebuildable developer artifacts and moves chosen projects' artifacts
 * into a quarantine vault. Each injected analyzer is run in turn and its results are appended to
 * the shared Projects list, so a cancelled scan still shows what was found. Cleaning revalidates
 * every target path with the safety engine, quarantines it, and writes an audit entry for each
 * skip, move or failure. IsBusy stops a scan and a clean from overlapping. Every change to
 * TotalReclaimableBytes is followed by a manual notification for the formatted total.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using System.Collections.ObjectModel;

namespace StoragePilot.App.ViewModels;

/// <summary>
/// ViewModel supporting asynchronous, cancellable search for rebuildable developer artifacts.
/// Orchestrates all registered language ecosystem analyzers via Dependency Injection.
/// </summary>
public partial class DeveloperViewModel : BaseViewModel
{
    private readonly IEnumerable<IDeveloperAnalyzer> _analyzers;
    private readonly ISafetyEngine _safetyEngine;
    private readonly IQuarantineService _quarantineService;
    private readonly IAuditLedgerService _auditLedgerService;
    /// <summary>
    /// Non-null only while a scan runs; CancelScan uses it, and the scan's finally block disposes
    /// and clears it.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    /// <summary>
    /// This computed text has no notification of its own, so each place that changes
    /// TotalReclaimableBytes raises a change for it too.
    /// </summary>
    public string FormattedTotalReclaimable => DriveInfoModel.FormatBytes(TotalReclaimableBytes);

    /// <summary>
    /// Discovered developer projects with rebuildable artifacts.
    /// </summary>
    public ObservableCollection<DeveloperProject> Projects { get; } = [];

    [ObservableProperty]
    private string _searchDirectory = "C:\\";

    [ObservableProperty]
    private long _totalReclaimableBytes;

    public DeveloperViewModel(
        IEnumerable<IDeveloperAnalyzer> analyzers,
        ISafetyEngine safetyEngine,
        IQuarantineService quarantineService,
        IAuditLedgerService auditLedgerService)
    {
        _analyzers = analyzers;
        _safetyEngine = safetyEngine;
        _quarantineService = quarantineService;
        _auditLedgerService = auditLedgerService;
        Title = "Developer Cleanup";

        // Start from the user's profile instead of the drive root.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // If the profile path cannot be resolved, the drive-root default is kept.
        if (!string.IsNullOrEmpty(userProfile))
        {
            SearchDirectory = userProfile;
        }
    }

    [RelayCommand]
    public void CancelScan()
    {
        // After a scan ends, the source is null, so a late cancel request does nothing.
        if (_scanCts is not null && !_scanCts.IsCancellationRequested)
        {
            _scanCts.Cancel();
            StatusMessage = "Cancelling developer scan...";
        }
    }

    /// <summary>
    /// Asynchronously scans the specified drive or folder for rebuildable artifacts
    /// across all registered language ecosystem analyzers.
    /// </summary>
    [RelayCommand]
    public async Task ScanProjectsAsync()
    {
        // A second scan, or a scan started during a clean, is ignored rather than queued.
        if (IsBusy) return;

        var searchRoot = SearchDirectory?.Trim();
        if (string.IsNullOrWhiteSpace(searchRoot))
        {
            StatusMessage = "Choose a folder to scan for rebuildable developer artifacts.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Scanning for rebuildable developer artifacts...";

        // Clear previous results list
        Projects.Clear();
        TotalReclaimableBytes = 0;
        // The total is reset before the new source is created, so the UI never shows a stale sum
        // during the scan.
        OnPropertyChanged(nameof(FormattedTotalReclaimable));

        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;
        // Progress posts each report to the context it was created on, so analyzers can report
        // from background threads while status updates reach the UI thread.
        var progress = new Progress<ScanProgress>(p =>
        {
            if (!string.IsNullOrWhiteSpace(p.StatusMessage))
            {
                StatusMessage = p.StatusMessage!;
            }
            else if (!string.IsNullOrWhiteSpace(p.CurrentPath))
            {
                StatusMessage = $"Scanning {p.CurrentPath}";
            }
        });

        try
        {
            // Run each language analyzer in turn.
            foreach (var analyzer in _analyzers)
            {
                // Cancellation is checked between analyzers, and the analyzers also receive the
                // token.
                ct.ThrowIfCancellationRequested();

                StatusMessage = $"Scanning {analyzer.EcosystemName} projects...";
                var embeddedProjects = await analyzer.AnalyzeProjectsAsync(searchRoot, progress, ct);

                // Add discovered embedded projects immediately
                foreach (var proj in embeddedProjects)
                {
                    Projects.Add(proj);
                }

                // The total is recomputed from the whole list after each analyzer, so the figure
                // grows as each ecosystem finishes.
                TotalReclaimableBytes = Projects.Sum(p => p.ReclaimableSizeBytes);
                OnPropertyChanged(nameof(FormattedTotalReclaimable));
            }

            StatusMessage = Projects.Count == 0
                ? "No rebuildable developer artifacts were found in this location."
                : $"Found {Projects.Count} projects with {FormattedTotalReclaimable} reclaimable.";
        }
        catch (OperationCanceledException)
        {
            // Projects added before cancellation stay in the list.
            StatusMessage = $"Developer scan cancelled. Showing {Projects.Count} discovered projects.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Unable to scan this location: {ex.Message}";
        }
        finally
        {
            _scanCts?.Dispose();
            _scanCts = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Safely releases heavy artifacts by moving them to the Recovery Vault and updating project metrics.
    /// All revalidation happens immediately before action (no stale paths).
    /// Successful moves are removed (and metrics updated) even if one target fails.
    /// </summary>
    [RelayCommand]
    public async Task CleanProjectAsync(DeveloperProject? project)
    {
        // A null command parameter or a running scan or clean makes this a no-op.
        if (project is null || IsBusy) return;
        IsBusy = true;
        StatusMessage = $"Moving rebuildable artifacts for {project.Name} to Recovery Vault...";

        int failureCount = 0;
        long movedBytes = 0;
        // Paths are compared case-insensitively, which matches how RemoveAll matches them later.
        var successfulPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The paths are copied before the loop starts, so the project's own list is only
            // changed after every target has been tried.
            foreach (var targetPath in project.TargetArtifactPaths.ToList())
            {
                string? revalidationError;
                // Every path is checked again just before it is moved; a rejected path counts as a
                // failure and stays in the project.
                if (!_safetyEngine.RevalidateBeforeAction(targetPath, out revalidationError))
                {
                    failureCount++;
                    await _auditLedgerService.AppendEventAsync(
                        "DeveloperCleanSkipped",
                        targetPath,
                        revalidationError ?? "Safety validation rejected the target.");
                    continue;
                }

                // A target that is already gone is counted as done, so it is removed from the
                // project without adding any bytes.
                if (!Directory.Exists(targetPath) && !File.Exists(targetPath))
                {
                    successfulPaths.Add(targetPath);
                    continue;
                }

                try
                {
                    var result = await _quarantineService.QuarantineFileAsync(targetPath, "DeveloperArtifact");
                    movedBytes += result.SizeBytes;
                    successfulPaths.Add(targetPath);
                    await _auditLedgerService.AppendEventAsync(
                        "DeveloperClean",
                        targetPath,
                        $"Moved rebuildable developer artifact to Recovery Vault ({DriveInfoModel.FormatBytes(result.SizeBytes)}).");
                }
                catch (Exception ex)
                {
                    failureCount++;
                    await _auditLedgerService.AppendEventAsync(
                        "DeveloperCleanFailed",
                        targetPath,
                        ex.Message);
                }
            }

            if (successfulPaths.Count > 0)
            {
                // Remove only artifacts that finished quarantine, then update metrics.
                // This keeps GUI and vault consistent when one target failed mid-batch.
                project.TargetArtifactPaths.RemoveAll(path => successfulPaths.Contains(path));
                // The result is clamped at zero. For example, 500 MB reclaimable with 300 MB moved
                // leaves 200 MB; 600 MB moved leaves 0 instead of a negative value.
                project.ReclaimableSizeBytes = Math.Max(0, project.ReclaimableSizeBytes - movedBytes);
                // The project is removed and added back only if paths and bytes remain, so a
                // partly cleaned project moves to the end of the list and a fully cleaned one
                // drops out.
                Projects.Remove(project);
                if (project.TargetArtifactPaths.Count > 0 && project.ReclaimableSizeBytes > 0)
                {
                    Projects.Add(project);
                }
            }

            TotalReclaimableBytes = Projects.Sum(p => p.ReclaimableSizeBytes);
            OnPropertyChanged(nameof(FormattedTotalReclaimable));

            // failureCount counts both rejected targets and targets whose move threw an exception.
            StatusMessage = failureCount == 0
                ? $"Moved {DriveInfoModel.FormatBytes(movedBytes)} for {project.Name} to Recovery Vault."
                : $"Moved {DriveInfoModel.FormatBytes(movedBytes)} to Recovery Vault; {failureCount} target(s) need review.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Developer cleanup could not complete: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
