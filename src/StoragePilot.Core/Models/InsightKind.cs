namespace StoragePilot.Core.Models
{
    /// <summary>
    /// Classifies what kind of content a storage insight refers to.
    /// </summary>
    public enum InsightKind
    {
        /// <summary>
        /// Declaration order fixes the values. AppCache is zero and is the default.
        /// </summary>
        AppCache,
        BrowserCache,
        DeveloperCache,
        SystemCache,
        InstallerCache,
        UserData,
        SystemFile,
        VirtualDisk,
        TemporaryFiles,
        Downloads,
        InstalledApps
    }
}
