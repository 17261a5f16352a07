namespace StoragePilot.Core.Enums
{
    /// <summary>
    /// Represents the hardware storage format (hardware interface type).
    /// </summary>
    public enum DriveTypeModel
    {
        /// <summary>
        /// Fixed is value 0, so default(DriveTypeModel) is Fixed, not Unknown.
        /// </summary>
        Fixed,
        Removable,
        Network,
        Ram,
        CdRom,
        Unknown
    }
}
