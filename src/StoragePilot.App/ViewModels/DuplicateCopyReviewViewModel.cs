/*
 * Wraps one FileEntry for review inside a duplicate set, exposing its display fields plus two
 * flags: whether this copy is kept and whether it is marked for removal. Making a copy the keeper
 * clears its removal mark.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using StoragePilot.Core.Models;

namespace StoragePilot.App.ViewModels;

public partial class DuplicateCopyReviewViewModel : ObservableObject
{
    public FileEntry File { get; }

    public string FullPath => File.FullPath;
    public string FileName => File.Name;
    public string FormattedSize => File.FormattedSize;
    public string LastModifiedText => File.LastModified.ToLocalTime().ToString("g");

    [ObservableProperty]
    private bool _isKeeper;

    [ObservableProperty]
    private bool _isSelectedForRemoval;

    public bool CanSelectForRemoval => !IsKeeper;

    public string KeeperStateText => IsKeeper
        ? "Keeping this copy"
        : string.Empty;

    public DuplicateCopyReviewViewModel(FileEntry file)
    {
        File = file;
    }

    /// <summary>
    /// Both CanSelectForRemoval and KeeperStateText are computed from IsKeeper, so bindings learn
    /// about changes only through these manual notifications.
    /// </summary>
    partial void OnIsKeeperChanged(bool value)
    {
        if (value)
        {
            IsSelectedForRemoval = false;
        }

        OnPropertyChanged(nameof(CanSelectForRemoval));
        OnPropertyChanged(nameof(KeeperStateText));
    }
}
