namespace StoragePilot.Core.Enums
{
    /// <summary>
    /// Represents the categorical grouping of a storage item.
    /// </summary>
    public enum CleanupCategory
    {
        /// <summary>
        /// Values follow declaration order from zero, so inserting a member renumbers every member
        /// after it.
        /// </summary>
        UserTemp,
        WindowsTemp,
        AppCache,
        CrashDumps,
        RecycleBin,
        BrowserCache,
        WindowsCache,
        SystemLogs,
        NodeModules,
        PackageCache,
        BuildArtifacts,
        DockerData,
        Duplicates,
        LargeFiles,
        GitArtifacts,
        Other,
        Downloads
    }
}
