using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Contract for invoking an installed application's own uninstaller and reclaiming
    /// leftover folders. Sits behind a facade so OS-specific work (registry quiet-uninstall
    /// extraction, process launching, removal policy) is replaceable and mockable.
    /// </summary>
    public interface IAppUninstaller
    {
        /// <summary>
        /// Launches the app's uninstaller, waits for it, and — on success only — clears
        /// install leftovers the app shipped with (e.g. an empty install folder). A cancelled
        /// or declined uninstall deliberately removes nothing.
        /// </summary>
        Task<AppUninstallOutcome> UninstallAsync(InstalledApp app, CancellationToken ct = default);
    }
}
