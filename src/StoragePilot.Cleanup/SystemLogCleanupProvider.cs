/*
 * Finds and deletes old .log and .etl files inside the subfolders of the user temp folder.
 * ScanAsync walks each subfolder recursively without entering links and lists the files that are
 * old enough and not rejected by the safety engine. CleanupItemAsync later deletes one listed file
 * after the safety engine revalidates its path. Both methods do their work synchronously and
 * return completed tasks.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.Cleanup;

/// <summary>Old application logs left in the subfolders of the user temp folder (its own files are UserTempCleanupProvider's).</summary>
public class SystemLogCleanupProvider : ICleanupProvider
{
    /// <summary>
    /// A file qualifies when its last write is at or before now minus this many days: run on day
    /// 40, a file last written before that time on day 10 is listed.
    /// </summary>
    private const int StaleAfterDays = 30;
    private static readonly string[] LogPatterns = ["*.log", "*.etl"];

    private readonly ISafetyEngine _safetyEngine;

    public string ProviderId => "SystemLogProvider";
    public string DisplayName => "Old Application Logs";
    public CleanupCategory Category => CleanupCategory.SystemLogs;

    public SystemLogCleanupProvider(ISafetyEngine safetyEngine)
    {
        _safetyEngine = safetyEngine;
    }

    public Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var tempPath = WindowsKnownFolders.GetUserTempPath();
        if (string.IsNullOrWhiteSpace(tempPath) || !Directory.Exists(tempPath))
        {
            return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
        }

        var cutoff = DateTime.UtcNow.AddDays(-StaleAfterDays);
        // Only the temp folder's direct subfolders, links skipped; files lying directly in the
        // temp folder are not listed here.
        var subfolders = new DirectoryInfo(tempPath).EnumerateDirectories("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint });
        foreach (var file in subfolders.SelectMany(folder => LogPatterns.SelectMany(pattern => folder.EnumerateFiles(pattern, CleanupProviderSafety.RecursiveNoReparseOptions))))
        {
            ct.ThrowIfCancellationRequested();
            // Recent files are dropped first; the safety engine then rejects links and protected
            // paths besides the enumeration's own attribute filter.
            if (file.LastWriteTimeUtc > cutoff || _safetyEngine.IsReparsePoint(file.FullName) || _safetyEngine.IsPathProtected(file.FullName))
            {
                continue;
            }

            items.Add(new CleanupItem
            {
                Path = file.FullName,
                DisplayName = file.Name,
                Category = Category,
                SizeBytes = file.Length,
                RiskLevel = RiskLevel.Safe,
                Reason = $"Application log file not written for at least {StaleAfterDays} days.",
                Provider = ProviderId,
                RequiresElevation = false,
                IsRecoverable = true,
                LastModified = file.LastWriteTimeUtc
            });
        }

        return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
    }

    public Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default)
    {
        // Starting as Skipped means a failed revalidation or a file that no longer exists reports
        // no bytes freed.
        var result = new CleanupResult { ItemId = item.Id, Path = item.Path, Status = CleanupItemStatus.Skipped };
        if (!CleanupProviderSafety.TryRevalidate(_safetyEngine, item.Path, result))
        {
            return Task.FromResult(result);
        }

        try
        {
            var file = new FileInfo(item.Path);
            if (file.Exists)
            {
                // Length is read just before deletion, so BytesFreed is the file's current size,
                // not the size recorded at scan time.
                var length = file.Length;
                file.Delete();
                result.Status = CleanupItemStatus.Success;
                result.BytesFreed = length;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // An access failure becomes PermissionDenied, and any other IO failure, such as a file
            // held open, becomes Locked.
            result.Status = CleanupItemStatus.PermissionDenied;
            result.ErrorMessage = ex.Message;
        }
        catch (IOException ex)
        {
            result.Status = CleanupItemStatus.Locked;
            result.ErrorMessage = ex.Message;
        }

        return Task.FromResult(result);
    }
}
