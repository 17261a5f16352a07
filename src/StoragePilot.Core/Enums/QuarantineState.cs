/*
 * States a quarantined item can hold, from Pending through Restored, Purged or Corrupted.
 */
namespace StoragePilot.Core.Enums
{
    public enum QuarantineState
    {
        Pending,
        Active,
        Restored,
        Purged,
        Corrupted,
        Restoring
    }
}
