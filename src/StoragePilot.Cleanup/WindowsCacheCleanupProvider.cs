/*
 * Finds .dmp crash dump files directly under the CrashDumps folder in local app data and lists
 * them as preselected, recoverable items marked for review. Cleanup deletes one such file after
 * repeating the safety checks.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.Cleanup;

public class WindowsCacheCleanupProvider : ICleanupProvider
{
    private readonly ISafetyEngine _safetyEngine;

    public string ProviderId => "WindowsCacheProvider";
    public string DisplayName => "Windows Diagnostic & Crash Caches";
    public CleanupCategory Category => CleanupCategory.WindowsTemp;

    public WindowsCacheCleanupProvider(ISafetyEngine safetyEngine)
    {
        _safetyEngine = safetyEngine;
    }

    public Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var localAppData = WindowsKnownFolders.GetLocalAppDataPath();

        // With no local app data path, the scan returns an empty list.
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            // Scan standard Windows crash dump directory
            var crashDumpPath = Path.Combine(localAppData, "CrashDumps");

            if (Directory.Exists(crashDumpPath))
            {
                try
                {
                    var dirInfo = new DirectoryInfo(crashDumpPath);
                    // Only top-level files ending in .dmp are listed.
                    foreach (var file in dirInfo.EnumerateFiles("*.dmp", SearchOption.TopDirectoryOnly))
                    {
                        ct.ThrowIfCancellationRequested();

                        if (_safetyEngine.IsPathProtected(file.FullName))
                            continue;

                        // Marked Review rather than Safe, yet still preselected. As recoverable
                        // items, they are quarantined by the engine when quarantine is on and the
                        // file exists.
                        items.Add(new CleanupItem
                        {
                            Path = file.FullName,
                            DisplayName = $"Crash Dump ({file.Name})",
                            Category = Category,
                            SizeBytes = file.Length,
                            RiskLevel = RiskLevel.Review,
                            Reason = "Crash memory dump generated during previous application crashes.",
                            Provider = ProviderId,
                            CanDelete = true,
                            RequiresElevation = false,
                            IsSelected = true,
                            IsRecoverable = true,
                            LastModified = file.LastWriteTimeUtc
                        });
                    }
                }
                catch { }
            }
        }

        // The empty catch above also catches cancellation, so this returns the dumps found before
        // any error or cancellation.
        return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
    }

    public Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default)
    {
        var result = new CleanupResult { ItemId = item.Id, Path = item.Path };

        if (!_safetyEngine.CanSafelyDelete(item, out var protectedError))
        {
            result.Status = CleanupItemStatus.Skipped;
            result.ErrorMessage = protectedError;
            return Task.FromResult(result);
        }

        if (!CleanupProviderSafety.TryRevalidate(_safetyEngine, item.Path, result))
        {
            return Task.FromResult(result);
        }

        try
        {
            // Only files are handled. A directory or a missing path returns the result without
            // setting Status, and the engine counts any unlisted status as a failure.
            if (File.Exists(item.Path))
            {
                // IMPORTANT: Read length BEFORE deletion since file ceases to exist after successful delete
                var fileInfo = new FileInfo(item.Path);
                var preDeleteLength = fileInfo.Length;

                File.Delete(item.Path);
                result.Status = CleanupItemStatus.Success;
                result.BytesFreed = preDeleteLength;
            }
        }
        catch (Exception ex)
        {
            // Unlike the user temp provider, every exception here becomes Failed, including access
            // and lock errors.
            result.Status = CleanupItemStatus.Failed;
            result.ErrorMessage = ex.Message;
        }

        return Task.FromResult(result);
    }
}
