/*
 * Moves chosen copies of one duplicate group to the quarantine service after the detector confirms
 * that the keeper and every copy still have the expected size and SHA-256. Each copy succeeds or
 * fails on its own, and outcomes and totals collect in the summary.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Infrastructure.Services;

/// <summary>
/// Moves the chosen duplicate copies into the Recovery Vault, never deleting them directly. The whole
/// set, keeper included, is re-verified first: if any copy changed since the scan, nothing moves.
/// </summary>
public sealed class DuplicateRemovalService : IDuplicateRemovalService
{
    private readonly IDuplicateDetector _duplicateDetector;
    private readonly IQuarantineService _quarantineService;

    public DuplicateRemovalService(IDuplicateDetector duplicateDetector, IQuarantineService quarantineService)
    {
        _duplicateDetector = duplicateDetector;
        _quarantineService = quarantineService;
    }

    public async Task<DuplicateRemovalSummary> MoveCopiesToRecoveryAsync(
        DuplicateRemovalRequest request,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Blank paths and the keeper are dropped and repeats merged without case: with keeper C:\k
        // and paths C:\a, c:\A, C:\K and an empty one, only C:\a remains.
        var paths = request.PathsToRemove
            .Where(path => !string.IsNullOrWhiteSpace(path) && !string.Equals(path, request.KeeperPath, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var summary = new DuplicateRemovalSummary { RequestedCount = paths.Count };
        // With nothing to move, the summary reports zero requested and the detector is never
        // called.
        if (paths.Count == 0)
        {
            return summary;
        }

        if (!await _duplicateDetector.VerifyFilesStillMatchAsync(
                [request.KeeperPath, .. paths], request.ExpectedFileSizeBytes, request.ExpectedSha256, ct).ConfigureAwait(false))
        {
            summary.VerificationFailed = true;
            return summary;
        }

        for (var i = 0; i < paths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Integer percentage before each move: three copies report 0, 33 and 66, then 100
            // after the loop.
            progress?.Report(new ScanProgress
            {
                CurrentPath = paths[i],
                Percentage = i * 100 / paths.Count,
                StatusMessage = $"Moving copy {i + 1} of {paths.Count} to Recovery Vault..."
            });

            var result = new DuplicateRemovalItemResult { Path = paths[i] };
            try
            {
                // A null answer becomes an exception so it lands in the failure branch with a
                // message.
                var item = await _quarantineService.QuarantineFileAsync(paths[i], CleanupCategory.Duplicates.ToString(), ct).ConfigureAwait(false)
                    ?? throw new IOException("The Recovery Vault did not accept the copy.");
                result.MovedToRecovery = true;
                result.QuarantineItemId = item.Id;
                result.Message = "Moved to Recovery Vault.";
                summary.MovedCount++;
                // Adds the expected size, which verification just confirmed, instead of measuring
                // each file.
                summary.BytesMovedToRecovery += request.ExpectedFileSizeBytes;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates instead of counting as a failure; copies already moved
                // stay moved.
                throw;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                summary.FailedCount++;
            }

            summary.Results.Add(result);
        }

        progress?.Report(new ScanProgress { Percentage = 100, StatusMessage = "Duplicate copies moved to Recovery Vault." });
        return summary;
    }
}
