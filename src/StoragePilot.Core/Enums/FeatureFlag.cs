namespace StoragePilot.Core.Enums
{
    /// <summary>
    /// Represents specialized features in StoragePilot that can be enabled or disabled based on license tier.
    /// </summary>
    public enum FeatureFlag
    {
        /// <summary>
        /// Values come from declaration order starting at zero, so reordering changes any number
        /// that has been stored.
        /// </summary>
        DeveloperCleanup,
        DuplicateFinder,
        AdvancedAnalyzer,
        AutomaticCleanup,
        ScheduledCleanup,
        StorageAlerts,
        RecoveryCenter,
        AdvancedReports,
        Inventory,
        Workspace,
        Dashboard,
        User,
        NetworkThrottled
    }
}
