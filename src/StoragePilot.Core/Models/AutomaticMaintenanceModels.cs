/*
 * Holds settings for unattended cleanup and the rule that applies them. ShouldClean accepts an
 * item only if it is unprotected, rated Safe and deletable, and then follows the switch for its
 * category.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public sealed class AutomaticMaintenanceOptions
{
    public bool Enabled { get; set; }
    public int IntervalHours { get; set; } = 24;
    public bool CleanStaleTemp { get; set; } = true;
    public bool CleanBrowserCache { get; set; }
    public bool CleanOldLogs { get; set; } = true;
    public bool EmptyRecycleBin { get; set; }
}

public static class AutomaticMaintenancePolicy
{
    /// <summary>
    /// Temp items also need a LastModified at or before a cutoff: 24 hours back for user temp and
    /// 48 for Windows temp. At 12:00 on day 2, a user temp file last changed at 11:00 on day 1
    /// qualifies, and an item with no timestamp never does. Unlisted categories such as NodeModules
    /// return false.
    /// </summary>
    public static bool ShouldClean(CleanupItem item, AutomaticMaintenanceOptions options, DateTime utcNow)
    {
        if (item.IsProtected || item.RiskLevel != RiskLevel.Safe || !item.CanDelete)
        {
            return false;
        }
        return item.Category switch
        {
            CleanupCategory.UserTemp => options.CleanStaleTemp && item.LastModified.HasValue && item.LastModified.Value <= utcNow.AddHours(-24),
            CleanupCategory.WindowsTemp => options.CleanStaleTemp && item.LastModified.HasValue && item.LastModified.Value <= utcNow.AddHours(-48),
            CleanupCategory.SystemLogs => options.CleanOldLogs,
            CleanupCategory.BrowserCache => options.CleanBrowserCache,
            CleanupCategory.RecycleBin => options.EmptyRecycleBin,
            _ => false
        };
    }
}
