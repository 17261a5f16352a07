namespace StoragePilot.Core.Enums
{
    /// <summary>
    /// Represents the safe-storage lifecycle outcome after a restore attempt.
    /// </summary>
    public enum RecoveryRestoreStatus
    {
        /// <summary>
        /// Explicit values keep the numbers stable if members are reordered; Success is 0, the
        /// default.
        /// </summary>
        Success = 0,
        NotFound = 1,
        NotActive = 2,
        Collision = 3,
        Corrupted = 4,
        InvalidDestination = 5,
        Failed = 6
    }
}
