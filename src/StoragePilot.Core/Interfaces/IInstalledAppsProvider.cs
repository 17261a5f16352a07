using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Abstraction for listing applications actually installed on the machine
    /// (independent of WinGet — works for MSI, Store, portable, etc.).
    /// </summary>
    public interface IInstalledAppsProvider
    {
        /// <summary>
        /// Returns installed applications with their disk sizes, most recent first
        /// (the natural enumeration order — no second O(n log n) sort over a potentially
        /// thousands-entry listing).
        /// </summary>
        Task<IReadOnlyList<InstalledApp>> GetInstalledAppsAsync(CancellationToken ct = default);
    }
}
