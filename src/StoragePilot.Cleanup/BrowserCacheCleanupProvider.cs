using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.Cleanup;

public class BrowserCacheCleanupProvider : ICleanupProvider
{
    private readonly ISafetyEngine _safetyEngine;

    public string ProviderId => "BrowserCacheProvider";
    public string DisplayName => "Browser Web Caches";
    public CleanupCategory Category => CleanupCategory.BrowserCache;

    public BrowserCacheCleanupProvider(ISafetyEngine safetyEngine)
    {
        _safetyEngine = safetyEngine;
    }

    public Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var localAppData = WindowsKnownFolders.GetLocalAppDataPath();

        // With no local app data path the scan returns an empty list rather than failing.
        if (string.IsNullOrWhiteSpace(localAppData))
            return Task.FromResult<IReadOnlyList<CleanupItem>>(items);

        // Targeted cache directories for top browsers
        var browsers = new (string Name, string SubPath)[]
        {
            ("Microsoft Edge", Path.Combine("Microsoft", "Edge", "User Data", "Default", "Cache", "Cache_Data")),
            ("Google Chrome", Path.Combine("Google", "Chrome", "User Data", "Default", "Cache", "Cache_Data")),
            ("Brave Software", Path.Combine("BraveSoftware", "Brave-Browser", "User Data", "Default", "Cache", "Cache_Data")),
            ("Mozilla Firefox", Path.Combine("Mozilla", "Firefox", "Profiles")) // Firefox cache structure is unique
        };

        // Only each Chromium browser's "Default" profile cache is checked. The Firefox entry
        // covers the whole Profiles folder under local app data.
        foreach (var browser in browsers)
        {
            ct.ThrowIfCancellationRequested();

            var cachePath = Path.Combine(localAppData, browser.SubPath);
            if (Directory.Exists(cachePath))
            {
                try
                {
                    long sizeBytes = 0;
                    var dirInfo = new DirectoryInfo(cachePath);

                    // Skip the cache directory if it is a reparse point
                    if (_safetyEngine.IsReparsePoint(dirInfo.FullName)) continue;

                    foreach (var file in dirInfo.EnumerateFiles("*", CleanupProviderSafety.RecursiveNoReparseOptions))
                    {
                        // This check is inside the try, so the catch below also absorbs a
                        // cancellation raised here for the current browser.
                        ct.ThrowIfCancellationRequested();
                        // Protected files are left out of the size, so the reported total counts
                        // only files that could be deleted.
                        if (!_safetyEngine.IsPathProtected(file.FullName))
                        {
                            sizeBytes += file.Length;
                        }
                    }

                    // An item is listed only when it has bytes to free and its root directory is
                    // not protected.
                    if (sizeBytes > 0 && !_safetyEngine.IsPathProtected(cachePath))
                    {
                        items.Add(new CleanupItem
                        {
                            Path = cachePath,
                            DisplayName = $"{browser.Name} Web Cache",
                            Category = Category,
                            SizeBytes = sizeBytes,
                            RiskLevel = RiskLevel.Safe,
                            Reason = $"{browser.Name} cached web images and resources that will safely regenerate upon browsing.",
                            Provider = ProviderId,
                            CanDelete = true,
                            RequiresElevation = false,
                            IsSelected = true,
                            IsRecoverable = false
                        });
                    }
                }
                catch
                {
                    // Skip browser if access is denied (locked directories while running)
                }
            }
        }

        return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
    }

    public Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default)
    {
        var result = new CleanupResult { ItemId = item.Id, Path = item.Path };

        // Skipped, not Failed: the safety engine's reason is passed through unchanged.
        if (!_safetyEngine.CanSafelyDelete(item, out var protectedError))
        {
            result.Status = CleanupItemStatus.Skipped;
            result.ErrorMessage = protectedError;
            return Task.FromResult(result);
        }

        // On failure TryRevalidate has already filled in the result, so it is returned as is.
        if (!CleanupProviderSafety.TryRevalidate(_safetyEngine, item.Path, result))
        {
            return Task.FromResult(result);
        }

        long totalFreed = 0;

        try
        {
            // If the directory no longer exists, the result keeps its initial status and 0 bytes
            // freed.
            if (Directory.Exists(item.Path))
            {
                var dirInfo = new DirectoryInfo(item.Path);
                foreach (var file in dirInfo.EnumerateFiles("*", CleanupProviderSafety.RecursiveNoReparseOptions))
                {
                    ct.ThrowIfCancellationRequested();
                    // Files that fail revalidation are skipped without being counted.
                    if (!_safetyEngine.RevalidateBeforeAction(file.FullName, out _)) continue;
                    try
                    {
                        var len = file.Length;
                        file.Delete();
                        // The size is added only after Delete returns, so locked files that throw
                        // are not counted.
                        totalFreed += len;
                    }
                    catch { } // Ignore individually locked files inside browser cache
                }

                // Success is reported even when some files were locked. BytesFreed counts only the
                // files actually deleted.
                result.Status = CleanupItemStatus.Success;
                result.BytesFreed = totalFreed;
            }
        }
        catch (Exception ex)
        {
            result.Status = CleanupItemStatus.Failed;
            result.ErrorMessage = ex.Message;
        }

        return Task.FromResult(result);
    }
}
