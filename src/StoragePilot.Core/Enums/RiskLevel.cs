namespace StoragePilot.Core.Enums
{
    /// <summary>
    /// Represents the safety risk level of deleting a storage item.
    /// </summary>
    public enum RiskLevel
    {
        /// <summary>
        /// Safe is value 0, so default(RiskLevel) is Safe; Protected is highest.
        /// </summary>
        Safe,
        LowRisk,
        Review,
        Protected
    }
}
