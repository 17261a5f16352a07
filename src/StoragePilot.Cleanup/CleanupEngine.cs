/*
 * Coordinates a list of cleanup providers. ScanAllAsync asks each provider in turn for candidate
 * items and merges them into one list. ExecuteCleanupAsync goes through the selected items and
 * rechecks each one with the safety engine. It then either quarantines the item or hands it to the
 * provider whose ProviderId matches the item's Provider value. Cleanup runs on one instance are
 * serialized by a one-slot semaphore, and the summary of each completed run is saved to the
 * history repository.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Cleanup;

public class CleanupEngine : ICleanupEngine
{
    private readonly List<ICleanupProvider> _providers;
    private readonly ISafetyEngine _safetyEngine;
    private readonly IQuarantineService _quarantineService;
    private readonly ICleanupHistoryRepository _historyRepo;

    public IReadOnlyList<ICleanupProvider> Providers => _providers;

    public CleanupEngine(
        IEnumerable<ICleanupProvider> providers,
        ISafetyEngine safetyEngine,
        IQuarantineService quarantineService,
        ICleanupHistoryRepository historyRepo)
    {
        // The providers are copied once here. Their order sets both the scan order and the
        // denominator for scan progress.
        _providers = providers.ToList();
        _safetyEngine = safetyEngine;
        _quarantineService = quarantineService;
        _historyRepo = historyRepo;
    }

    /// <summary>
    /// Holds a single slot, so a second ExecuteCleanupAsync call waits asynchronously until the
    /// current run releases it.
    /// </summary>
    private readonly SemaphoreSlim _executionGate = new(1, 1);

    public async Task<IReadOnlyList<CleanupItem>> ScanAllAsync(
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        var allItems = new List<CleanupItem>();
        var totalProviders = _providers.Count;
        var current = 0;

        foreach (var provider in _providers)
        {
            ct.ThrowIfCancellationRequested();
            current++;
            // The percentage counts the provider about to be scanned, not finished ones. With 4
            // providers the reports read 25, 50, 75 and 100, and 100 is reported before the last
            // provider has finished.
            progress?.Report(new ScanProgress
            {
                StatusMessage = $"Scanning {provider.DisplayName}...",
                Percentage = totalProviders > 0 ? (int)((current / (double)totalProviders) * 100) : 0
            });

            try
            {
                // The same progress sink is passed on, so a provider can report its own detail
                // between these per-provider messages.
                var found = await Task.Run(() => provider.ScanAsync(progress, ct), ct).ConfigureAwait(false);
                allItems.AddRange(found);
            }
            catch (OperationCanceledException)
            {
                // Cancellation aborts the whole scan and discards the items gathered so far. Any
                // other exception only drops that one provider's items.
                throw;
            }
            catch
            {
                // Skip provider failure and continue
            }
        }

        return allItems;
    }

    public async Task<CleanupSessionSummary> ExecuteCleanupAsync(
        IReadOnlyList<CleanupItem> items,
        bool useQuarantine = true,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // SemaphoreSlim is used inside an async engine instead of a thread-affine Mutex.
        await _executionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ExecuteCleanupCoreAsync(items, useQuarantine, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed or cancelled run cannot block later runs. A
            // WaitAsync cancelled before the slot is taken throws before the try, so nothing is
            // released wrongly.
            _executionGate.Release();
        }
    }

    private async Task<CleanupSessionSummary> ExecuteCleanupCoreAsync(
        IReadOnlyList<CleanupItem> items,
        bool useQuarantine,
        IProgress<ScanProgress>? progress,
        CancellationToken ct)
    {
        // Counted up front so progress has a fixed denominator. Unselected items are never
        // counted, checked or touched.
        var summary = new CleanupSessionSummary
        {
            TotalItemsSelected = items.Count(i => i.IsSelected)
        };

        // Lookups ignore case. ToDictionary throws if two providers share an id that differs only
        // in case.
        var providerMap = _providers.ToDictionary(p => p.ProviderId, p => p, StringComparer.OrdinalIgnoreCase);
        var processed = 0;

        foreach (var item in items.Where(i => i.IsSelected))
        {
            ct.ThrowIfCancellationRequested();
            processed++;
            // Progress counts the item being started. For the 3rd of 4 selected items it reports
            // 75.
            progress?.Report(new ScanProgress
            {
                StatusMessage = $"Cleaning {item.DisplayName}...",
                Percentage = summary.TotalItemsSelected > 0 ? (int)((processed / (double)summary.TotalItemsSelected) * 100) : 100,
                CurrentPath = item.Path
            });

            // Re-validate before delete/quarantine.
            if (!_safetyEngine.CanSafelyDelete(item, out var preCheckError))
            {
                // An item the safety engine rejects is counted as skipped, not failed, and carries
                // the engine's error text.
                summary.SkippedCount++;
                summary.Results.Add(new CleanupResult
                {
                    ItemId = item.Id,
                    Path = item.Path,
                    Status = CleanupItemStatus.Skipped,
                    ErrorMessage = preCheckError
                });
                continue;
            }

            // A second, path-based check made immediately before acting, because the path may have
            // changed since the scan.
            if (!_safetyEngine.RevalidateBeforeAction(item.Path, out var revalidationError))
            {
                summary.SkippedCount++;
                summary.Results.Add(new CleanupResult { ItemId = item.Id, Path = item.Path, Status = CleanupItemStatus.Skipped, ErrorMessage = revalidationError });
                continue;
            }

            if (!providerMap.TryGetValue(item.Provider, out var provider))
            {
                // An unknown provider is reported only after both safety checks pass, so such an
                // item is counted as failed rather than skipped.
                summary.FailedCount++;
                summary.Results.Add(new CleanupResult { ItemId = item.Id, Path = item.Path, Status = CleanupItemStatus.Failed, ErrorMessage = $"Provider '{item.Provider}' not found." });
                continue;
            }

            // Only individual recoverable files are quarantined. Directories and the
            // recycle bin are handled by their provider.
            if (useQuarantine &&
                item.IsRecoverable &&
                File.Exists(item.Path))
            {
                try
                {
                    // The category name is passed as the quarantine label. Bytes recovered use
                    // SizeBytes from scan time rather than a fresh measurement.
                    var qItem = await _quarantineService.QuarantineFileAsync(item.Path, item.Category.ToString(), ct).ConfigureAwait(false);
                    summary.SuccessfulCount++;
                    summary.TotalBytesRecovered += item.SizeBytes;
                    summary.Results.Add(new CleanupResult
                    {
                        ItemId = item.Id,
                        Path = item.Path,
                        Status = CleanupItemStatus.Quarantined,
                        BytesFreed = item.SizeBytes,
                        Quarantined = true,
                        QuarantinePath = qItem.QuarantinePath
                    });
                    // Skips the provider so a quarantined file is not also deleted.
                    continue;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Never permanently delete a recoverable file if quarantine failed.
                    summary.FailedCount++;
                    summary.Results.Add(new CleanupResult { ItemId = item.Id, Path = item.Path, Status = CleanupItemStatus.Failed, ErrorMessage = $"Quarantine failed; permanent deletion was prevented for safety: {ex.Message}" });
                    continue;
                }
            }

            // The provider's result is stored unchanged, and its status alone decides which
            // counter is incremented.
            var result = await Task.Run(() => provider.CleanupItemAsync(item, ct), ct).ConfigureAwait(false);
            summary.Results.Add(result);

            switch (result.Status)
            {
                case CleanupItemStatus.Success:
                    summary.SuccessfulCount++;
                    summary.TotalBytesRecovered += result.BytesFreed;
                    break;
                case CleanupItemStatus.Skipped:
                    summary.SkippedCount++;
                    break;
                case CleanupItemStatus.Locked:
                    summary.LockedCount++;
                    break;
                case CleanupItemStatus.PermissionDenied:
                    summary.PermissionDeniedCount++;
                    break;
                // Failed and every status not listed above count as failures.
                default:
                    summary.FailedCount++;
                    break;
            }
        }

        // Reached only when the loop completes. A cancellation or an exception thrown by a
        // provider leaves no history record.
        await _historyRepo.SaveCleanupSessionAsync(summary, ct).ConfigureAwait(false);
        return summary;
    }
}
