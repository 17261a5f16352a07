/*
 * Finds files at the top level of the Windows temp folder last written more than 48 hours ago and
 * deletes them one at a time on request. Scanning filters each file through the injected safety
 * engine and offers the rest as preselected Safe items. Cleanup reruns CanSafelyDelete and
 * RevalidateBeforeAction, rechecks the file's age, and only then deletes, mapping the outcome to a
 * CleanupItemStatus. Both methods work synchronously and return completed tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.Cleanup;

/// <summary>
/// ICleanupProvider that targets stale temporary files inside the Windows OS temporary directory.
/// Files must be untouched by any process for at least 48 hours to be marked as eligible.
/// </summary>
public sealed class WindowsTempCleanupProvider : ICleanupProvider
{
    /// <summary>
    /// Shared safety checks, used both as the scan filter and as the gate before deletion.
    /// </summary>
    private readonly ISafetyEngine _safetyEngine;

    public string ProviderId => "WindowsTempProvider";
    public string DisplayName => "Stale Windows Temporary Files";
    public CleanupCategory Category => CleanupCategory.WindowsTemp;

    public WindowsTempCleanupProvider(ISafetyEngine safetyEngine)
    {
        _safetyEngine = safetyEngine;
    }

    /// <summary>
    /// Returns an empty list when the temp path is blank or missing. The method is not async, so
    /// cancellation throws from the call itself rather than giving a faulted task.
    /// </summary>
    public Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var windowsTempPath = WindowsKnownFolders.GetWindowsTempPath();

        if (string.IsNullOrWhiteSpace(windowsTempPath) || !Directory.Exists(windowsTempPath))
        {
            return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
        }

        // Files written at or before this moment qualify: one last written 50 hours ago is kept,
        // one written 47 hours ago is skipped.
        var cutoffDate = DateTime.UtcNow.AddHours(-48);

        // An access or IO error during enumeration ends the scan but keeps the items gathered so
        // far.
        try
        {
            var dirInfo = new DirectoryInfo(windowsTempPath);
            // Scan top-level files only in C:\Windows\Temp to keep it fast and safe
            foreach (var file in dirInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();

                if (file.LastWriteTimeUtc > cutoffDate) continue;
                // SafetyEngine exempts this folder from the Windows prefix, yet protected names
                // and extensions still apply, so a stray '.js' file here is left alone.
                if (_safetyEngine.IsPathProtected(file.FullName)) continue;
                if (_safetyEngine.IsReparsePoint(file.FullName)) continue;

                items.Add(new CleanupItem
                {
                    Path = file.FullName,
                    DisplayName = file.Name,
                    Category = Category,
                    SizeBytes = file.Length,
                    RiskLevel = RiskLevel.Safe,
                    Reason = "Windows temporary file not modified for at least 48 hours.",
                    Provider = ProviderId,
                    CanDelete = true,
                    RequiresElevation = true,
                    IsSelected = true,
                    IsRecoverable = true, // Temp files cannot be sent to Recycle Bin easily, but they do not contain unique data
                    LastModified = file.LastWriteTimeUtc
                });
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }

        return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
    }

    /// <summary>
    /// Returns a result for every outcome except cancellation. ItemId and Path are set first so
    /// skipped and failed results still identify the item.
    /// </summary>
    public Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default)
    {
        var result = new CleanupResult
        {
            ItemId = item.Id,
            Path = item.Path
        };

        if (!_safetyEngine.CanSafelyDelete(item, out var safetyViolationReason))
        {
            result.Status = CleanupItemStatus.Skipped;
            result.ErrorMessage = safetyViolationReason;
            return Task.FromResult(result);
        }

        // Runs after CanSafelyDelete to catch a path that has become protected or a reparse point
        // since scanning.
        if (!_safetyEngine.RevalidateBeforeAction(item.Path, out var violationReason))
        {
            result.Status = CleanupItemStatus.Skipped;
            result.ErrorMessage = violationReason;
            return Task.FromResult(result);
        }

        try
        {
            ct.ThrowIfCancellationRequested();
            // A file that no longer exists is reported as Skipped with no error message.
            if (File.Exists(item.Path))
            {
                var info = new FileInfo(item.Path);
                // Age is checked again because the file may have been written after the scan;
                // anything newer than 48 hours stays in place.
                if (info.LastWriteTimeUtc > DateTime.UtcNow.AddHours(-48))
                {
                    result.Status = CleanupItemStatus.Skipped;
                    result.ErrorMessage = "File became recent after scanning and was left untouched.";
                    return Task.FromResult(result);
                }

                // Length is read before Delete so BytesFreed reflects the removed file.
                var length = info.Length;
                info.Delete();
                result.Status = CleanupItemStatus.Success;
                result.BytesFreed = length;
            }
            else
            {
                result.Status = CleanupItemStatus.Skipped;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            result.Status = CleanupItemStatus.PermissionDenied;
            result.ErrorMessage = ex.Message;
        }
        catch (IOException ex)
        {
            // Any IOException, including a sharing violation, is reported as Locked.
            result.Status = CleanupItemStatus.Locked;
            result.ErrorMessage = ex.Message;
        }
        catch (OperationCanceledException)
        {
            // Rethrown rather than recorded. This handler must come before the general one below,
            // which would otherwise turn cancellation into Failed.
            throw;
        }
        catch (Exception ex)
        {
            result.Status = CleanupItemStatus.Failed;
            result.ErrorMessage = ex.Message;
        }

        return Task.FromResult(result);
    }
}
