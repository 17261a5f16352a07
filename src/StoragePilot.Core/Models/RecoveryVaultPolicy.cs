/*
 * Holds the recovery vault's retention rules: the settings key, a 14-day default, and bounds of 1
 * to 365 days.
 */
namespace StoragePilot.Core.Models;

public static class RecoveryVaultPolicy
{
    public const string RetentionDaysSettingKey = "RecoveryVault.RetentionDays";
    public const int DefaultRetentionDays = 14;
    public const int MinimumRetentionDays = 1;
    public const int MaximumRetentionDays = 365;

    public static IReadOnlyList<int> RetentionDayOptions { get; } = [7, 14, 30, 60, 90];

    /// <summary>
    /// Out-of-range values are pinned to the bounds. For example, 0 becomes 1 and 400 becomes 365.
    /// </summary>
    public static int ClampRetentionDays(int days) =>
        Math.Clamp(days, MinimumRetentionDays, MaximumRetentionDays);
}
