/*
 * Describes one cleanup candidate: its location, category, risk and permission flags, plus display
 * text. Only IsSelected raises PropertyChanged, so a bound view sees that property change and no
 * other.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public class CleanupItem : INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Path { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public CleanupCategory Category { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public bool IsProtected { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    
    /// <summary>
    /// New items start selected. The setter raises the event only when the value actually changes,
    /// so assigning the same value again is silent.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// CanDelete defaults to true. AutomaticMaintenancePolicy rejects any item whose CanDelete is
    /// false.
    /// </summary>
    public bool CanDelete { get; set; } = true;
    public bool IsRecoverable { get; set; } = true;
    public bool IsDirectory { get; set; }
    public bool RequiresElevation { get; set; }
    public DateTime? LastAccessed { get; set; }
    public DateTime? LastModified { get; set; }

    public string FormattedSize => DriveInfoModel.FormatBytes(SizeBytes);
    /// <summary>
    /// Known categories map to fixed labels. Any other, such as WindowsTemp, shows its enum name.
    /// </summary>
    public string CategoryDisplayName => Category switch
    {
        CleanupCategory.UserTemp => "User Temp Files",
        CleanupCategory.RecycleBin => "Recycle Bin",
        CleanupCategory.BrowserCache => "Browser Caches",
        CleanupCategory.WindowsCache => "Windows Caches",
        CleanupCategory.SystemLogs => "Stale Logs",
        CleanupCategory.NodeModules => "Node Dependencies",
        CleanupCategory.BuildArtifacts => "Build Artifacts",
        _ => Category.ToString()
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so IsSelected passes no string
    /// literal.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
