/*
 * Backs the Recovery Vault and Bin screens, which show the same list of quarantined items loaded
 * from the quarantine service. IsBusy works as a one-operation gate: every public operation
 * returns at once while it is set, sets it itself, and clears it in a finally block. Loads first
 * let the recovery workflow finish interrupted operations and then rebuild the list. Single-item
 * actions remove just that item locally, while bulk and expiry actions reload the whole list.
 * RefreshCounts recomputes the pending and expired counters after every change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.App.ViewModels;

public partial class RecoveryViewModel : BaseViewModel
{
    private readonly IQuarantineService _quarantineService;
    private readonly IRecoveryWorkflowService _recoveryWorkflow;

    /// <summary>
    /// Generated observable properties. They are written only by RefreshCounts, so they always
    /// describe the current QuarantinedItems contents.
    /// </summary>
    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] private int _expiredCount;

    /// <summary>
    /// Exists only while DeleteBinItemsAsync runs, and is null otherwise. CancelBinOperation reads
    /// it to stop that loop.
    /// </summary>
    private CancellationTokenSource? _binOperationCts;

    public ObservableCollection<QuarantineItem> QuarantinedItems { get; } = [];

    /// <summary>
    /// These are plain computed properties with no notification of their own, so RefreshCounts
    /// raises their change events by hand.
    /// </summary>
    public bool HasPendingItems => PendingCount > 0;
    public bool HasExpiredItems => ExpiredCount > 0;

    public RecoveryViewModel(IQuarantineService quarantineService, IRecoveryWorkflowService recoveryWorkflow)
    {
        _quarantineService = quarantineService;
        _recoveryWorkflow = recoveryWorkflow;
        Title = "Recovery";
    }

    [RelayCommand]
    public async Task LoadQuarantineAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = "Checking Recovery Vault...";

        try
        {
            // Interrupted operations are resolved before the reload, so the list and PendingCount
            // show the state after recovery, not the half-finished one.
            await _recoveryWorkflow.RecoverInterruptedOperationsAsync();
            await ReloadItemsAsync();
            StatusMessage = QuarantinedItems.Count == 0
                ? "Recovery Vault is empty."
                : PendingCount > 0
                    ? $"{QuarantinedItems.Count} item(s) stored; {PendingCount} interrupted item(s) need review."
                    : $"{QuarantinedItems.Count} item(s) are currently stored in Recovery Vault.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Unable to load Recovery Vault: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<RecoveryRestoreResult> RestoreItemAsync(QuarantineItem item)
    {
        // While busy, this returns a result instead of returning nothing, because callers await a
        // RecoveryRestoreResult. The InvalidDestination status is reused here with an explanatory
        // message.
        if (IsBusy)
        {
            return new RecoveryRestoreResult
            {
                Status = RecoveryRestoreStatus.InvalidDestination,
                Message = "Another Recovery operation is already running."
            };
        }

        IsBusy = true;
        StatusMessage = $"Restoring {item.FileName}...";

        try
        {
            var result = await _recoveryWorkflow.RestoreAsync(item.Id);
            if (result.Succeeded)
            {
                // On success only the restored item is removed locally, and no reload follows.
                QuarantinedItems.Remove(item);
                RefreshCounts();
                StatusMessage = $"Restored '{result.DestinationPath}'.";
            }
            else
            {
                StatusMessage = result.Message;
                // A collision means the vault entry may have changed during the attempt, so the
                // whole list is reloaded from the service.
                if (result.Status == RecoveryRestoreStatus.Collision)
                {
                    await ReloadItemsAsync();
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Restore failed: {ex.Message}";
            // Exceptions are turned into a failed result that carries the item's original path.
            // This lets the caller handle every outcome through the returned value.
            return new RecoveryRestoreResult
            {
                Status = RecoveryRestoreStatus.InvalidDestination,
                DestinationPath = item.OriginalPath,
                Message = StatusMessage
            };
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task PurgeItemAsync(QuarantineItem item)
    {
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = $"Permanently deleting {item.FileName}...";

        try
        {
            // When the purge returns false, the item stays in the list and only the status message
            // changes.
            var success = await _quarantineService.PurgeAsync(item.Id);
            if (success)
            {
                QuarantinedItems.Remove(item);
                RefreshCounts();
                StatusMessage = $"Permanently deleted Recovery Vault copy for '{item.OriginalPath}'.";
            }
            else
            {
                StatusMessage = $"Permanent deletion was not completed for '{item.OriginalPath}'.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Permanent deletion failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> KeepOriginalAndDiscardPendingCopyAsync(QuarantineItem item)
    {
        // Only items in the Pending state can be resolved here. For any other state this returns
        // false without touching IsBusy or StatusMessage.
        if (IsBusy || item.State != QuarantineState.Pending)
        {
            return false;
        }

        IsBusy = true;
        StatusMessage = $"Resolving interrupted item for {item.FileName}...";

        try
        {
            // A false return leaves the item in the list, and the status reports that the original
            // could not be confirmed.
            var discarded = await _recoveryWorkflow.DiscardPendingRecoveryCopyAsync(item.Id);
            if (discarded)
            {
                QuarantinedItems.Remove(item);
                RefreshCounts();
                StatusMessage = "Kept the current original and deleted only the extra Pending Recovery Vault copy.";
            }
            else
            {
                StatusMessage = "The Pending item was not changed because the current original could not be confirmed.";
            }

            return discarded;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Pending item could not be resolved: {ex.Message}";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<int> DeleteExpiredItemsAsync()
    {
        if (IsBusy) return 0;
        IsBusy = true;
        StatusMessage = "Deleting expired Recovery Vault items...";

        try
        {
            var deleted = await _recoveryWorkflow.DeleteExpiredItemsAsync();
            // The workflow returns only a count, not which items were deleted, so the list is
            // rebuilt from the service.
            await ReloadItemsAsync();
            StatusMessage = deleted == 0
                ? "No expired active Recovery Vault items needed deletion."
                : $"Permanently deleted {deleted} expired Recovery Vault item(s).";
            return deleted;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Expired-item cleanup failed: {ex.Message}";
            return 0;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ReloadItemsAsync()
    {
        // The collection is cleared and refilled one item at a time, not replaced, because the
        // QuarantinedItems property is get-only.
        var items = await _quarantineService.GetQuarantinedItemsAsync();
        QuarantinedItems.Clear();
        foreach (var item in items)
        {
            QuarantinedItems.Add(item);
        }

        RefreshCounts();
    }

    private void RefreshCounts()
    {
        PendingCount = QuarantinedItems.Count(item => item.State == QuarantineState.Pending);
        // Only Active items whose ExpiresAt is at or before the current UTC time count as expired.
        // For example, an item expiring at 10:00 UTC counts at a 10:05 refresh but not at a 09:55
        // one. The count is not updated as time passes, only on the next refresh.
        ExpiredCount = QuarantinedItems.Count(item =>
            item.State == QuarantineState.Active && item.ExpiresAt <= DateTime.UtcNow);
        OnPropertyChanged(nameof(HasPendingItems));
        OnPropertyChanged(nameof(HasExpiredItems));
    }

    [RelayCommand]
    public async Task LoadBinAsync()
    {
        if (IsBusy) return;
        // The Bin screen reuses this view model, so the title is switched here. The Bin's load
        // logic mirrors LoadQuarantineAsync, with Bin wording.
        Title = "Bin";
        IsBusy = true;
        StatusMessage = "Checking Bin...";

        try
        {
            await _recoveryWorkflow.RecoverInterruptedOperationsAsync();
            await ReloadItemsAsync();
            StatusMessage = QuarantinedItems.Count == 0
                ? "Bin is empty."
                : PendingCount > 0
                    ? $"{QuarantinedItems.Count} item(s) in Bin; {PendingCount} interrupted item(s) need review."
                    : $"{QuarantinedItems.Count} item(s) are currently stored in Bin.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Unable to load Bin: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> DeleteBinItemAsync(QuarantineItem item)
    {
        // Same purge as PurgeItemAsync, but it accepts null and returns whether the deletion
        // succeeded.
        if (item is null || IsBusy) return false;
        IsBusy = true;
        StatusMessage = $"Permanently deleting {item.FileName} from Bin...";
        try
        {
            var success = await _quarantineService.PurgeAsync(item.Id);
            if (success)
            {
                QuarantinedItems.Remove(item);
                RefreshCounts();
                StatusMessage = $"Permanently deleted Bin copy for '{item.OriginalPath}'.";
            }
            else
            {
                StatusMessage = $"Permanent deletion was not completed for '{item.OriginalPath}'.";
            }
            return success;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Permanent deletion failed: {ex.Message}";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<(int Deleted, int Failed)> DeleteBinItemsAsync(IReadOnlyCollection<QuarantineItem> items)
    {
        if (IsBusy || items is null || items.Count == 0) return (0, 0);

        // Null items and items with blank Ids are dropped, and duplicates are collapsed by exact
        // ordinal Id, keeping the first. For example, Ids "a", "a", "b" give two targets.
        var targets = items
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();

        if (targets.Count == 0) return (0, 0);

        IsBusy = true;
        // This token source is created only after validation passes, so CancelBinOperation has
        // nothing to cancel during the early returns.
        _binOperationCts = new CancellationTokenSource();
        var ct = _binOperationCts.Token;
        var deleted = 0;
        var failed = 0;

        try
        {
            for (var i = 0; i < targets.Count; i++)
            {
                // Cancellation is checked before each item, so an item whose purge has already
                // started is not abandoned by this check.
                ct.ThrowIfCancellationRequested();
                var item = targets[i];
                StatusMessage = $"Deleting Bin item {i + 1} of {targets.Count}: {item.FileName}";

                try
                {
                    if (await _quarantineService.PurgeAsync(item.Id, ct)) deleted++;
                    else failed++;
                }
                catch (OperationCanceledException)
                {
                    // A cancellation thrown by the purge is passed on to the outer handler. Any
                    // other exception counts the item as failed and the loop moves on.
                    throw;
                }
                catch
                {
                    failed++;
                }
            }

            await ReloadItemsAsync();
            StatusMessage = failed == 0
                ? $"Permanently deleted {deleted} item(s) from Bin."
                : $"Deleted {deleted} item(s) from Bin; {failed} item(s) could not be deleted.";
        }
        catch (OperationCanceledException)
        {
            // After cancelling, the list is still reloaded so it matches what was actually
            // deleted. The counts reached so far are returned.
            await ReloadItemsAsync();
            StatusMessage = $"Bin deletion cancelled. {deleted} item(s) were already deleted; remaining items were kept.";
        }
        finally
        {
            // Disposed and cleared on every exit path, so a later CancelBinOperation call sees
            // null and does nothing.
            _binOperationCts?.Dispose();
            _binOperationCts = null;
            IsBusy = false;
        }

        return (deleted, failed);
    }

    public Task<(int Deleted, int Failed)> DeleteAllBinItemsAsync()
    {
        // This passes a copy of the current list, so the reloads inside DeleteBinItemsAsync do not
        // change its input.
        return DeleteBinItemsAsync(QuarantinedItems.ToList());
    }

    public async Task<int> DeleteExpiredBinItemsAsync()
    {
        if (IsBusy) return 0;
        IsBusy = true;
        StatusMessage = "Deleting expired Bin items...";
        try
        {
            var deleted = await _recoveryWorkflow.DeleteExpiredItemsAsync();
            await ReloadItemsAsync();
            StatusMessage = deleted == 0
                ? "No expired active Bin items needed deletion."
                : $"Permanently deleted {deleted} expired Bin item(s).";
            return deleted;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Expired-item cleanup failed: {ex.Message}";
            return 0;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void CancelBinOperation()
    {
        // This does nothing when no bin deletion is running or cancellation was already requested,
        // which prevents repeated status messages.
        if (_binOperationCts is { IsCancellationRequested: false })
        {
            _binOperationCts.Cancel();
            StatusMessage = "Cancelling Bin deletion...";
        }
    }
}
