/*
 * Lists files directly inside the user's temp folder as safe, preselected, recoverable items.
 * Cleanup deletes one item after repeating the safety checks, and maps exception types onto result
 * statuses. The scan never lists subfolders, but cleanup also handles a path that turns out to be
 * a directory.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;
using StoragePilot.Core.Interfaces;
using StoragePilot.Windows;

namespace StoragePilot.Cleanup;

public class UserTempCleanupProvider : ICleanupProvider
{
    private readonly ISafetyEngine _safetyEngine;

    public string ProviderId => "UserTempProvider";
    public string DisplayName => "User Temporary Files";
    public CleanupCategory Category => CleanupCategory.UserTemp;

    public UserTempCleanupProvider(ISafetyEngine safetyEngine)
    {
        _safetyEngine = safetyEngine;
    }

    public Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var path = WindowsKnownFolders.GetUserTempPath();

        // A missing or blank temp path gives an empty list rather than an error.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return Task.FromResult<IReadOnlyList<CleanupItem>>(items);

        try
        {
            var dirInfo = new DirectoryInfo(path);
            // Only top-level files are listed; subfolders are not descended into.
            foreach (var file in dirInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();

                // Protected files are left out of the results entirely rather than listed as
                // skipped.
                if (_safetyEngine.IsPathProtected(file.FullName))
                    continue;

                // Because IsRecoverable is true, the engine quarantines these files when
                // quarantine is on, so this provider's deletion runs only when quarantine is off
                // or the path is no longer a file.
                items.Add(new CleanupItem
                {
                    Path = file.FullName,
                    DisplayName = file.Name,
                    Category = Category,
                    SizeBytes = file.Length,
                    RiskLevel = RiskLevel.Safe,
                    Reason = "Temporary file created by running user applications.",
                    Provider = ProviderId,
                    CanDelete = true,
                    RequiresElevation = false,
                    IsSelected = true,
                    IsRecoverable = true,
                    LastModified = file.LastWriteTimeUtc
                });
            }
        }
        catch
        {
            // Silently handle unauthorized directory access
        }

        // The catch above also catches cancellation thrown inside the loop, so this returns
        // whatever was found before the error or cancellation.
        return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
    }

    public Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default)
    {
        var result = new CleanupResult { ItemId = item.Id, Path = item.Path };

        // Repeats the engine's checks so a direct caller gets the same protection.
        if (!_safetyEngine.CanSafelyDelete(item, out var protectedError))
        {
            result.Status = CleanupItemStatus.Skipped;
            result.ErrorMessage = protectedError;
            return Task.FromResult(result);
        }

        // When this returns false, the result is returned as TryRevalidate left it.
        if (!CleanupProviderSafety.TryRevalidate(_safetyEngine, item.Path, result))
        {
            return Task.FromResult(result);
        }

        try
        {
            if (File.Exists(item.Path))
            {
                // IMPORTANT: Read length BEFORE deletion since file ceases to exist after successful delete
                var fileInfo = new FileInfo(item.Path);
                var preDeleteLength = fileInfo.Length;

                File.Delete(item.Path);
                result.Status = CleanupItemStatus.Success;
                result.BytesFreed = preDeleteLength;
            }
            else if (Directory.Exists(item.Path))
            {
                // Any reparse point in the tree causes the whole directory to be skipped before
                // the recursive delete.
                if (CleanupProviderSafety.ContainsReparsePointInTree(item.Path, _safetyEngine, ct, out var reparseError))
                {
                    result.Status = CleanupItemStatus.Skipped;
                    result.ErrorMessage = reparseError;
                    return Task.FromResult(result);
                }
                Directory.Delete(item.Path, recursive: true);
                result.Status = CleanupItemStatus.Success;
                // For directories the freed size is the scan-time SizeBytes, not a re-measured
                // total.
                result.BytesFreed = item.SizeBytes;
            }
            else
            {
                // A path that no longer exists is skipped, with no error message.
                result.Status = CleanupItemStatus.Skipped;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // UnauthorizedAccessException is not an IOException, so it reaches this handler and
            // maps to PermissionDenied.
            result.Status = CleanupItemStatus.PermissionDenied;
            result.ErrorMessage = ex.Message;
        }
        catch (IOException ex)
        {
            // Other I/O errors, such as a file still in use, map to Locked.
            result.Status = CleanupItemStatus.Locked;
            result.ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            result.Status = CleanupItemStatus.Failed;
            result.ErrorMessage = ex.Message;
        }

        return Task.FromResult(result);
    }
}
