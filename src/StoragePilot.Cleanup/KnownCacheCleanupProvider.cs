using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Cleanup;

/// <summary>
/// Empties the known cache folders that Space Insights hands over. It finds nothing by itself, and it
/// only ever touches a folder that <see cref="ICleanableLocationPolicy"/> accepts: the folder stays,
/// its contents go, and the bytes really removed are reported.
/// </summary>
public class KnownCacheCleanupProvider : ICleanupProvider
{
    private readonly ISafetyEngine _safetyEngine;
    private readonly ICleanableLocationPolicy _locationPolicy;

    public string ProviderId => "KnownCacheProvider";
    public string DisplayName => "Known Application Caches";
    public CleanupCategory Category => CleanupCategory.AppCache;

    public KnownCacheCleanupProvider(ISafetyEngine safetyEngine, ICleanableLocationPolicy locationPolicy)
    {
        _safetyEngine = safetyEngine;
        _locationPolicy = locationPolicy;
    }

    public Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        // Finds nothing on its own; it only acts on the items it is given.
        return Task.FromResult<IReadOnlyList<CleanupItem>>(Array.Empty<CleanupItem>());
    }

    public Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default)
    {
        var result = new CleanupResult { ItemId = item.Id, Path = item.Path, Status = CleanupItemStatus.Skipped };
        // The policy is checked before any file access; a refused folder comes back Skipped with
        // nothing freed.
        if (!_locationPolicy.IsCleanableLocation(item.Path))
        {
            result.ErrorMessage = "Only the known cache folders can be cleaned from Space Insights.";
            return Task.FromResult(result);
        }

        // A folder that no longer exists comes back Skipped with no message.
        if (!CleanupProviderSafety.TryRevalidate(_safetyEngine, item.Path, result) || !Directory.Exists(item.Path))
        {
            return Task.FromResult(result);
        }

        var root = new DirectoryInfo(item.Path);
        int failed = 0;
        // Entries marked as reparse points are skipped and never entered, so no file behind a link
        // is deleted. Hidden and system files are included.
        foreach (var file in root.EnumerateFiles("*", CleanupProviderSafety.RecursiveNoReparseOptions))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Length is read before the delete, so a failed delete adds nothing to BytesFreed.
                var length = file.Length;
                file.Delete();
                result.BytesFreed += length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                // Only the last error message is kept.
                result.ErrorMessage = ex.Message;
            }
        }

        // Deepest first; a folder that still holds something (a locked file, a link) stays.
        foreach (var folder in root.EnumerateDirectories("*", CleanupProviderSafety.RecursiveNoReparseOptions)
                     .OrderByDescending(folder => folder.FullName.Length))
        {
            // A non-recursive delete throws on a non-empty folder; that is caught, so the folder
            // stays.
            try { folder.Delete(recursive: false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Success if nothing failed or any bytes were freed. For example, 3 files deleted and 1
        // locked gives Success, and an empty folder gives Success with 0 bytes. The result is
        // Locked only when no file was removed and at least one failed.
        result.Status = failed == 0 || result.BytesFreed > 0 ? CleanupItemStatus.Success : CleanupItemStatus.Locked;
        return Task.FromResult(result);
    }
}
