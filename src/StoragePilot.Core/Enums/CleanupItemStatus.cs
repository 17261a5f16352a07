namespace StoragePilot.Core.Enums
{
    /// <summary>
    /// Tracks the lifecycle execution state of a cleanup operation.
    /// </summary>
    public enum CleanupItemStatus
    {
        /// <summary>
        /// Pending is value 0, so a default-initialized status reads as Pending.
        /// </summary>
        Pending,
        Success,
        Skipped,
        Locked,
        PermissionDenied,
        Quarantined,
        Failed
    }
}
