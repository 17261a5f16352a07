namespace StoragePilot.Core.Enums
{
    /// <summary>
    /// Represents the settlement state of the software license.
    /// </summary>
    public enum LicenseState
    {
        /// <summary>
        /// Free is value 0, so an uninitialized state reads as Free.
        /// </summary>
        Free,
        Pro,
        Invalid,
        Expired,
        OfflineGracePeriod
    }
}
