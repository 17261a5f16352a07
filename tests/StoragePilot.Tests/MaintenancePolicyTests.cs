using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;

namespace StoragePilot.Tests;

public class MaintenancePolicyTests
{
    /// <summary>
    /// A fixed UTC clock keeps the age thresholds exact.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private static CleanupItem Item(CleanupCategory category, double ageHours, RiskLevel risk = RiskLevel.Safe) =>
        new() { Category = category, RiskLevel = risk, LastModified = Now.AddHours(-ageHours) };

    [Fact]
    public void OnlySafeItemsOfAnEnabledCategoryPastTheirAgeAreCleaned()
    {
        var options = new AutomaticMaintenanceOptions { CleanStaleTemp = true, CleanOldLogs = false };

        // UserTemp's age cutoff lies between 23 and 25 hours; WindowsTemp's lies between 47 and
        // 49.
        Assert.True(AutomaticMaintenancePolicy.ShouldClean(Item(CleanupCategory.UserTemp, 25), options, Now));
        Assert.False(AutomaticMaintenancePolicy.ShouldClean(Item(CleanupCategory.UserTemp, 23), options, Now));
        Assert.False(AutomaticMaintenancePolicy.ShouldClean(Item(CleanupCategory.WindowsTemp, 47), options, Now));
        Assert.True(AutomaticMaintenancePolicy.ShouldClean(Item(CleanupCategory.WindowsTemp, 49), options, Now));
        // With these options, SystemLogs, BrowserCache and AppCache stay even at 1000 hours;
        // CleanOldLogs is off.
        Assert.False(AutomaticMaintenancePolicy.ShouldClean(Item(CleanupCategory.SystemLogs, 1000), options, Now));
        Assert.False(AutomaticMaintenancePolicy.ShouldClean(Item(CleanupCategory.BrowserCache, 1000), options, Now));
        // A Review risk level or IsProtected blocks cleaning at any age.
        Assert.False(AutomaticMaintenancePolicy.ShouldClean(Item(CleanupCategory.UserTemp, 100, RiskLevel.Review), options, Now));
        Assert.False(AutomaticMaintenancePolicy.ShouldClean(Item(CleanupCategory.AppCache, 1000), options, Now));
        var guarded = Item(CleanupCategory.UserTemp, 100);
        guarded.IsProtected = true;
        Assert.False(AutomaticMaintenancePolicy.ShouldClean(guarded, options, Now));
    }
}
