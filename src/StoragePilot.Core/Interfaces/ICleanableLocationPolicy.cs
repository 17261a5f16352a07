namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Determines whether a file-system path is a controlled cleanup location (app caches,
    /// temp folders, build artifacts, ...) as opposed to a user-data folder such as Documents,
    /// Desktop, or Pictures. User-initiated scans are restricted to cleanable locations so the
    /// moderated cleanup flow can never be aimed at files the user did not create for that purpose.
    /// </summary>
    public interface ICleanableLocationPolicy
    {
        /// <summary>
        /// Returns true when <paramref name="path"/> is an allowed cleanup location: a broad cache,
        /// temp, build or package folder — a well-known system or application cache root, or a path
        /// whose ancestry contains one of those tokens (<c>Cache</c>, <c>Temp</c>, <c>Logs</c>,
        /// <c>node_modules</c>, ...).
        /// <para>
        /// Drilldown inside a cache is always allowed, including third-party apps StoragePilot
        /// doesn't ship with: any folder nested under a well-known parent such as
        /// <c>%AppData%</c> or <c>%LocalAppData%</c> qualifies. Paths under the StoragePilot
        /// user-data directory always qualify.
        /// </para>
        /// Everything else — Documents, Desktop, Pictures, OneDrive, or a custom user root with no
        /// cache anywhere in its ancestry — is refused.
        /// </summary>
        bool IsCleanableLocation(string path);
    }
}
