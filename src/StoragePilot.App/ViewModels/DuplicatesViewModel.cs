/*
 * Drives a duplicate-file review screen. It asks the detector for groups of identical files under
 * a chosen folder and wraps each group in a review view model. It keeps running totals of
 * reclaimable and selected bytes in step as the user picks keepers and copies. Scanning and moving
 * both check the base busy flag and share one cancellation source, so CancelScan stops whichever
 * of them is running. A move sends the keeper, the selected paths and the group's expected size
 * and hash to the removal service, then drops the moved copies from the group.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.App.ViewModels;

public partial class DuplicatesViewModel : BaseViewModel
{
    private readonly IDuplicateDetector _duplicateDetector;
    private readonly IDuplicateRemovalService _duplicateRemovalService;
    /// <summary>
    /// Created at the start of a scan or a move, then disposed and set to null in that operation's
    /// finally block. Null means there is nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _operationCts;

    [ObservableProperty]
    private long _totalWastedBytes;

    [ObservableProperty]
    private long _scannedFilesCount;

    [ObservableProperty]
    private int _selectedRemovalCount;

    [ObservableProperty]
    private long _selectedRemovalBytes;

    /// <summary>
    /// These computed properties get no generated change notification. Every place that changes the
    /// underlying values raises OnPropertyChanged for them by hand.
    /// </summary>
    public string FormattedTotalWasted => DriveInfoModel.FormatBytes(TotalWastedBytes);
    public string FormattedSelectedRemoval => DriveInfoModel.FormatBytes(SelectedRemovalBytes);
    public bool HasRemovalSelection => SelectedRemovalCount > 0;

    public ObservableCollection<DuplicateGroupReviewViewModel> DuplicateGroups { get; } = new();

    [ObservableProperty]
    private string _searchPath = "C:\\";

    public DuplicatesViewModel(IDuplicateDetector duplicateDetector, IDuplicateRemovalService duplicateRemovalService)
    {
        _duplicateDetector = duplicateDetector;
        _duplicateRemovalService = duplicateRemovalService;
        Title = "Duplicates";

        // The default search root is the profile's Downloads folder if it exists, otherwise the
        // profile itself. If the profile path is empty, the initial value above stays.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile))
        {
            var downloads = Path.Combine(userProfile, "Downloads");
            SearchPath = Directory.Exists(downloads) ? downloads : userProfile;
        }
    }

    [RelayCommand]
    public void CancelScan()
    {
        // The property pattern fails when the source is null or already cancelled, so pressing
        // cancel with nothing running, or pressing it twice, does nothing.
        if (_operationCts is { IsCancellationRequested: false })
        {
            _operationCts.Cancel();
            StatusMessage = "Cancelling duplicate operation...";
        }
    }

    [RelayCommand]
    public async Task ScanDuplicatesAsync()
    {
        // A second scan request while a scan or move is running is ignored with no message.
        if (IsBusy)
        {
            return;
        }

        var searchRoot = SearchPath?.Trim();
        if (string.IsNullOrWhiteSpace(searchRoot))
        {
            StatusMessage = "Choose a folder to search for duplicate files.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Searching for verified duplicates...";
        // Groups are unhooked and cleared before the new scan, so results from a previous run
        // never mix with this one.
        ClearDuplicateGroups();
        TotalWastedBytes = 0;
        ScannedFilesCount = 0;
        SelectedRemovalCount = 0;
        SelectedRemovalBytes = 0;
        OnPropertyChanged(nameof(FormattedTotalWasted));
        OnPropertyChanged(nameof(FormattedSelectedRemoval));
        OnPropertyChanged(nameof(HasRemovalSelection));

        _operationCts = new CancellationTokenSource();
        var cancellationToken = _operationCts.Token;

        // Progress<T> runs this handler on the synchronization context captured at construction,
        // if there is one, rather than on the detector's worker thread.
        var progress = new Progress<ScanProgress>(p =>
        {
            ScannedFilesCount = p.ScannedFilesCount;
            ProgressPercentage = p.Percentage;

            var message = string.IsNullOrWhiteSpace(p.StatusMessage)
                ? "Scanning files..."
                : p.StatusMessage;

            // For example, a message of "Hashing" with 12345 files shows as "Hashing (12,345 files
            // scanned)" under an en-US culture.
            StatusMessage = $"{message} ({p.ScannedFilesCount:N0} files scanned)";
        });

        try
        {
            // Only files of at least 1,048,576 bytes (1 MiB) are passed as candidates, which keeps
            // small files out of the results.
            var groups = await _duplicateDetector.FindDuplicatesAsync(
                searchRoot,
                minSizeBytes: 1048576,
                progress,
                cancellationToken);

            foreach (var group in groups)
            {
                var review = new DuplicateGroupReviewViewModel(group);
                // Each group is subscribed so that selection or keeper changes made directly on it
                // still refresh the totals. ClearDuplicateGroups and the move path unsubscribe
                // again.
                review.PropertyChanged += OnDuplicateGroupPropertyChanged;
                DuplicateGroups.Add(review);
            }

            RefreshDuplicateTotals();
            StatusMessage = DuplicateGroups.Count == 0
                ? "No verified duplicate groups were found."
                : $"Found {DuplicateGroups.Count} verified groups with {FormattedTotalWasted} of duplicate copies. Choose a keeper before moving any copy.";
        }
        catch (OperationCanceledException)
        {
            // Groups are added only after the await returns, so a cancelled or failed scan leaves
            // the list empty.
            StatusMessage = "Duplicate scan cancelled.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Unable to scan this location: " + ex.Message;
        }
        finally
        {
            _operationCts?.Dispose();
            _operationCts = null;
            IsBusy = false;
        }
    }

    public void ChooseKeeper(DuplicateCopyReviewViewModel copy)
    {
        // Finds the copy's group by reference. A copy that belongs to no current group is ignored.
        var group = DuplicateGroups.FirstOrDefault(g => g.Copies.Contains(copy));
        if (group is null)
        {
            return;
        }

        group.SetKeeper(copy);
        // Refreshing here as well as through the property-changed handler is harmless, because
        // totals are recomputed from scratch.
        RefreshDuplicateTotals();
    }

    public void SelectOtherCopies(DuplicateGroupReviewViewModel group)
    {
        group.SelectAllOtherCopies();
        RefreshDuplicateTotals();
    }

    public void ClearDuplicateSelection(DuplicateGroupReviewViewModel group)
    {
        group.ClearSelection();
        RefreshDuplicateTotals();
    }

    public void RefreshDuplicateSelection()
    {
        RefreshDuplicateTotals();
    }

    public async Task<DuplicateRemovalSummary?> MoveSelectedCopiesToRecoveryAsync(DuplicateGroupReviewViewModel group)
    {
        if (IsBusy || group is null || !group.HasRemovalSelection)
        {
            return null;
        }

        var pathsToRemove = group.GetSelectedRemovalPaths();
        // Nothing is sent to the service unless there is both a keeper and at least one copy to
        // move.
        if (pathsToRemove.Count == 0 || string.IsNullOrWhiteSpace(group.KeeperPath))
        {
            StatusMessage = "Choose a keeper and at least one other copy first.";
            return null;
        }

        IsBusy = true;
        StatusMessage = "Re-verifying duplicate content before moving selected copies...";
        // Reusing the shared field lets CancelScan also cancel a move in progress.
        _operationCts = new CancellationTokenSource();
        var cancellationToken = _operationCts.Token;
        var progress = new Progress<ScanProgress>(p =>
        {
            ProgressPercentage = p.Percentage;
            if (!string.IsNullOrWhiteSpace(p.StatusMessage))
            {
                StatusMessage = p.StatusMessage;
            }
        });

        try
        {
            var summary = await _duplicateRemovalService.MoveCopiesToRecoveryAsync(
                new DuplicateRemovalRequest
                {
                    KeeperPath = group.KeeperPath,
                    PathsToRemove = pathsToRemove,
                    ExpectedFileSizeBytes = group.FileSizeBytes,
                    ExpectedSha256 = group.ExpectedHash
                },
                progress,
                cancellationToken);

            if (summary.VerificationFailed)
            {
                // The group is left as it was, because the service reports that the files no
                // longer match the scanned size or hash.
                StatusMessage = "The duplicate set changed after scanning. Nothing was moved; run the scan again.";
                return summary;
            }

            // Only results flagged as moved are removed from the group, so failed copies stay
            // visible for review.
            var movedPaths = summary.Results
                .Where(result => result.MovedToRecovery)
                .Select(result => result.Path)
                .ToList();

            if (movedPaths.Count > 0)
            {
                group.RemoveSuccessfullyMovedCopies(movedPaths);
                // A group left with one file has no duplicates. It is unhooked before removal so
                // it cannot keep calling the handler.
                if (group.FileCount <= 1)
                {
                    group.PropertyChanged -= OnDuplicateGroupPropertyChanged;
                    DuplicateGroups.Remove(group);
                }
            }

            RefreshDuplicateTotals();
            StatusMessage = summary.FailedCount == 0
                ? $"Moved {summary.MovedCount} duplicate copy/copies ({summary.FormattedBytesMovedToRecovery}) to Recovery Vault. The keeper was left untouched."
                : $"Moved {summary.MovedCount} copy/copies to Recovery Vault; {summary.FailedCount} copy/copies need review.";
            return summary;
        }
        catch (OperationCanceledException)
        {
            // The group is not updated here. Copies moved before cancellation still appear in the
            // list until the next scan.
            StatusMessage = "Duplicate cleanup cancelled. Copies already moved remain available in Recovery Vault.";
            return null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Duplicate cleanup could not complete: " + ex.Message;
            return null;
        }
        finally
        {
            _operationCts?.Dispose();
            _operationCts = null;
            IsBusy = false;
        }
    }

    private void ClearDuplicateGroups()
    {
        foreach (var group in DuplicateGroups)
        {
            group.PropertyChanged -= OnDuplicateGroupPropertyChanged;
        }
        DuplicateGroups.Clear();
    }

    private void OnDuplicateGroupPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Only changes that affect the totals trigger a refresh; other group property changes are
        // ignored.
        if (eventArgs.PropertyName is nameof(DuplicateGroupReviewViewModel.SelectedRemovalCount)
            or nameof(DuplicateGroupReviewViewModel.SelectedRemovalBytes)
            or nameof(DuplicateGroupReviewViewModel.KeeperPath))
        {
            RefreshDuplicateTotals();
        }
    }

    private void RefreshDuplicateTotals()
    {
        // All three totals are summed over every group on each call, so there is no incremental
        // state to drift. For example, groups with 3 MB and 5 MB of potential recovery give a
        // total of 8 MB.
        TotalWastedBytes = DuplicateGroups.Sum(group => group.PotentialRecoveryBytes);
        SelectedRemovalCount = DuplicateGroups.Sum(group => group.SelectedRemovalCount);
        SelectedRemovalBytes = DuplicateGroups.Sum(group => group.SelectedRemovalBytes);
        OnPropertyChanged(nameof(FormattedTotalWasted));
        OnPropertyChanged(nameof(FormattedSelectedRemoval));
        OnPropertyChanged(nameof(HasRemovalSelection));
    }
}
