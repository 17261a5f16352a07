/*
 * Holds the review state for one duplicate group: one row view model per file, one chosen keeper,
 * and the copies marked for removal. The constructor builds the rows and picks a default keeper by
 * path shape. Selection totals are recomputed whenever a row reports a removal-flag change and
 * after each bulk operation. Once moves succeed, the moved copies are removed from both the rows
 * and the group's file list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using StoragePilot.Core.Models;
using System.Collections.ObjectModel;

namespace StoragePilot.App.ViewModels;

/// <summary>
/// Modal review state for one confirmed duplicate group.
/// </summary>
public partial class DuplicateGroupReviewViewModel : ObservableObject
{
    public DuplicateGroup SourceGroup { get; }
    public string GroupId => SourceGroup.GroupId;
    public long FileSizeBytes => SourceGroup.FileSizeBytes;
    public string? ExpectedHash => SourceGroup.Hash;
    public int FileCount => Copies.Count;
    public string FormattedFileSize => SourceGroup.FormattedFileSize;
    /// <summary>
    /// One copy is always kept, so 3 copies of 10 MB give 20 MB; with no copies, -1 × size is
    /// clamped to 0.
    /// </summary>
    public long PotentialRecoveryBytes => Math.Max(0, (Copies.Count - 1L) * FileSizeBytes);
    public string FormattedPotentialRecovery => DriveInfoModel.FormatBytes(PotentialRecoveryBytes);
    public string FormattedSelectedRemoval => DriveInfoModel.FormatBytes(SelectedRemovalBytes);
    public bool HasRemovalSelection => SelectedRemovalCount > 0;

    /// <summary>
    /// Shows the first 12 characters of the hash, or the whole hash if it is shorter, followed by
    /// an ellipsis.
    /// </summary>
    public string HashSummary => string.IsNullOrWhiteSpace(SourceGroup.Hash)
        ? string.Empty
        : SourceGroup.Hash[..Math.Min(12, SourceGroup.Hash.Length)] + "…";

    public string RecommendationReason { get; }

    public ObservableCollection<DuplicateCopyReviewViewModel> Copies { get; } = [];

    [ObservableProperty]
    private string _keeperPath = string.Empty;

    [ObservableProperty]
    private int _selectedRemovalCount;

    [ObservableProperty]
    private long _selectedRemovalBytes;

    public DuplicateGroupReviewViewModel(DuplicateGroup group)
    {
        SourceGroup = group;

        foreach (var file in group.Files)
        {
            var copy = new DuplicateCopyReviewViewModel(file);
            copy.PropertyChanged += OnCopyPropertyChanged;
            Copies.Add(copy);
        }

        // Order of preference: fewest path segments, then shortest path, then newest copy; the
        // case-insensitive path comparison makes the final tie-break deterministic.
        var recommended = Copies
            .OrderBy(copy => GetPathDepth(copy.FullPath))
            .ThenBy(copy => copy.FullPath.Length)
            .ThenByDescending(copy => copy.File.LastModified)
            .ThenBy(copy => copy.FullPath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        RecommendationReason = "Recommended keeper favors the least-nested, shortest path; ties prefer the newer copy. You can choose a different keeper.";

        if (recommended is not null)
        {
            SetKeeper(recommended);
        }
    }

    public void SetKeeper(DuplicateCopyReviewViewModel copy)
    {
        // Copies from another group are ignored, so there is always exactly one keeper in this
        // group.
        if (!Copies.Contains(copy)) return;

        foreach (var candidate in Copies)
        {
            candidate.IsKeeper = ReferenceEquals(candidate, copy);
        }

        KeeperPath = copy.FullPath;
        RefreshSelection();
    }

    public void SelectAllOtherCopies()
    {
        foreach (var copy in Copies)
        {
            copy.IsSelectedForRemoval = !copy.IsKeeper;
        }

        RefreshSelection();
    }

    public void ClearSelection()
    {
        foreach (var copy in Copies)
        {
            copy.IsSelectedForRemoval = false;
        }

        RefreshSelection();
    }

    /// <summary>
    /// The keeper is excluded even if it is still flagged for removal.
    /// </summary>
    public IReadOnlyList<string> GetSelectedRemovalPaths() =>
        Copies.Where(copy => copy.IsSelectedForRemoval && !copy.IsKeeper)
            .Select(copy => copy.FullPath)
            .ToList();

    public void RemoveSuccessfullyMovedCopies(IEnumerable<string> paths)
    {
        var set = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        foreach (var copy in Copies.Where(copy => set.Contains(copy.FullPath)).ToList())
        {
            copy.PropertyChanged -= OnCopyPropertyChanged;
            Copies.Remove(copy);
            // The shared group model is changed here as well, so it stays in step with the rows
            // that are shown.
            SourceGroup.Files.RemoveAll(file => string.Equals(file.FullPath, copy.FullPath, StringComparison.OrdinalIgnoreCase));
        }

        // These values are computed from Copies and are not observable, so they are announced by
        // hand.
        OnPropertyChanged(nameof(FileCount));
        OnPropertyChanged(nameof(PotentialRecoveryBytes));
        OnPropertyChanged(nameof(FormattedPotentialRecovery));
        RefreshSelection();
    }

    public void RefreshSelection()
    {
        SelectedRemovalCount = Copies.Count(copy => copy.IsSelectedForRemoval && !copy.IsKeeper);
        // Every copy has the group's file size, so 2 selected copies of 10 MB give 20 MB.
        SelectedRemovalBytes = SelectedRemovalCount * FileSizeBytes;
        OnPropertyChanged(nameof(FormattedSelectedRemoval));
        OnPropertyChanged(nameof(HasRemovalSelection));
    }

    private void OnCopyPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DuplicateCopyReviewViewModel.IsSelectedForRemoval))
        {
            RefreshSelection();
        }
    }

    /// <summary>
    /// For example, C:\a\x.txt splits into three segments; an unresolvable path returns
    /// int.MaxValue so it sorts last.
    /// </summary>
    private static int GetPathDepth(string path)
    {
        try
        {
            return Path.GetFullPath(path)
                .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
                .Length;
        }
        catch
        {
            return int.MaxValue;
        }
    }
}
