/*
 * Treats the whole Recycle Bin as one logical item. Scanning reads its total size and item count
 * through interop, and cleanup empties the entire bin in a single call.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;
using StoragePilot.Core.Interfaces;
using StoragePilot.Windows;

namespace StoragePilot.Cleanup;

public class RecycleBinCleanupProvider : ICleanupProvider
{
    public string ProviderId => "RecycleBinProvider";
    public string DisplayName => "Windows Recycle Bin";
    public CleanupCategory Category => CleanupCategory.RecycleBin;

    public Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var (validBytes, itemCount) = WindowsStorageInterop.QueryRecycleBin();

        // An empty bin, with zero items and zero bytes, yields an empty list.
        if (itemCount > 0 || validBytes > 0)
        {
            // This Path is not a real file, so the engine's File.Exists check fails and quarantine
            // is never tried, as IsRecoverable is false anyway. The safety engine's checks must
            // still accept this name.
            items.Add(new CleanupItem
            {
                Path = @"RecycleBin", // Logical path identifier
                DisplayName = $"Recycle Bin ({itemCount:N0} deleted items)",
                Category = Category,
                SizeBytes = validBytes,
                RiskLevel = RiskLevel.Safe,
                Reason = "Files and folders previously deleted by user pending permanent removal.",
                Provider = ProviderId,
                CanDelete = true,
                RequiresElevation = false,
                IsSelected = true,
                IsRecoverable = false
            });
        }

        return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
    }

    public Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default)
    {
        var result = new CleanupResult { ItemId = item.Id, Path = item.Path };

        try
        {
            // Empties the entire bin whatever the item describes. BytesFreed reports the size
            // measured at scan time.
            var success = WindowsStorageInterop.EmptyRecycleBin();
            if (success)
            {
                result.Status = CleanupItemStatus.Success;
                result.BytesFreed = item.SizeBytes;
            }
            else
            {
                result.Status = CleanupItemStatus.Failed;
                result.ErrorMessage = "Windows was unable to empty the Recycle Bin.";
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the interop call become a Failed result instead of propagating to
            // the engine.
            result.Status = CleanupItemStatus.Failed;
            result.ErrorMessage = ex.Message;
        }

        return Task.FromResult(result);
    }
}
