namespace StoragePilot.Core.Models
{
    /// <summary>
    /// Outcome of an attempt to uninstall an installed application.
    /// </summary>
    public enum AppUninstallStatus
    {
        /// <summary>
        /// UninstallerLaunched is separate from Removed: launching an uninstaller does not confirm
        /// removal.
        /// </summary>
        UninstallerLaunched,
        Removed,
        Cancelled,
        NotSupported,
        Failed
    }
}
