/*
 * Finds groups of files with identical content under a root path by narrowing the candidates in
 * three stages. First it groups traversed files by exact size, then buckets same-size files by a
 * SHA-256 of their first and last 4 KB, and finally confirms each bucket with a full-file SHA-256.
 * Files that cannot be opened or read drop out of their group without any error. A nested relay
 * keeps the latest traversal progress, so phase messages go out with the last known counters.
 * VerifyFilesStillMatchAsync rechecks the size and full hash of a set of paths against an expected
 * value.
 */
using System.IO;
using System.Security.Cryptography;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Scanner;

/// <summary>
/// Duplicate finder tuned for large files on slower HDD volumes.
/// The pipeline uses a low thread pool, partial fingerprints, and exact final hashing.
/// </summary>
public sealed class DuplicateDetector : IDuplicateDetector
{
    /// <summary>
    /// Size of the head and tail samples; files of up to twice this size (8192 bytes) are hashed
    /// whole instead.
    /// </summary>
    private const int FingerprintChunkSize = 4096;

    private readonly IFileSystemTraversalService _traversal;

    public DuplicateDetector(IFileSystemTraversalService traversal)
    {
        _traversal = traversal;
    }

    public async Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(
        string rootPath,
        long minSizeBytes = 1_048_576L,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        var options = new FileSystemTraversalOptions
        {
            MaxDepth = 64,
            MaxConcurrency = 2,
            MinFileSizeBytes = Math.Max(0L, minSizeBytes),
            IncludeFiles = true,
            IncludeDirectories = false,
            SkipReparsePoints = true
        };

        var filesBySize = new Dictionary<long, List<FileEntry>>();
        // The relay exists only when the caller supplied a progress sink, so every ReportPhase
        // call below is null-conditional.
        var progressRelay = progress == null ? null : new PhaseProgressRelay(progress);

        await foreach (var entry in _traversal.TraverseAsync(rootPath, options, progressRelay, ct).ConfigureAwait(false))
        {
            // The options already exclude directories; this guard also skips any that the
            // traversal still yields.
            if (entry.IsDirectory)
            {
                continue;
            }

            // The key is the exact byte length, since only files of equal length can have equal
            // content.
            if (!filesBySize.TryGetValue(entry.SizeBytes, out var files))
            {
                files = [];
                filesBySize[entry.SizeBytes] = files;
            }

            files.Add(new FileEntry
            {
                FullPath = entry.FullPath,
                Name = entry.Name,
                Extension = entry.Extension,
                SizeBytes = entry.SizeBytes,
                LastModified = entry.LastModifiedUtc,
                LastAccessed = entry.LastAccessedUtc,
                IsDirectory = false
            });
        }

        // Sizes held by a single file are dropped here, and those files are never opened.
        var candidateSizes = filesBySize
            .Where(pair => pair.Value.Count > 1)
            .ToList();

        var duplicates = new List<DuplicateGroup>();
        progressRelay?.ReportPhase("Fingerprinting potential duplicates...");

        foreach (var (size, candidates) in candidateSizes)
        {
            ct.ThrowIfCancellationRequested();

            // Ordinal comparison suffices because Convert.ToHexString always produces the same
            // uppercase text for equal hashes.
            var partialFingerprintMap = new Dictionary<string, List<FileEntry>>(StringComparer.Ordinal);

            foreach (var candidate in candidates)
            {
                ct.ThrowIfCancellationRequested();
                var partialHash = await ComputePartialFingerprintAsync(candidate.FullPath, size, ct).ConfigureAwait(false);
                // Null means the file could not be opened or read, so it is left out of every
                // group.
                if (partialHash == null)
                {
                    continue;
                }

                if (!partialFingerprintMap.TryGetValue(partialHash, out var bucket))
                {
                    bucket = [];
                    partialFingerprintMap[partialHash] = bucket;
                }
                bucket.Add(candidate);
            }

            foreach (var partialGroup in partialFingerprintMap.Values)
            {
                // A fingerprint shared by no other file proves its content differs, so the costly
                // full hash is skipped.
                if (partialGroup.Count < 2)
                {
                    continue;
                }

                progressRelay?.ReportPhase("Verifying duplicate content with SHA-256...");
                var fullHashMap = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);

                foreach (var candidate in partialGroup)
                {
                    ct.ThrowIfCancellationRequested();
                    var fullHash = await ComputeFullFileHashAsync(candidate.FullPath, ct).ConfigureAwait(false);
                    if (fullHash == null)
                    {
                        continue;
                    }

                    if (!fullHashMap.TryGetValue(fullHash, out var bucket))
                    {
                        bucket = [];
                        fullHashMap[fullHash] = bucket;
                    }
                    bucket.Add(candidate);
                }

                // Example: four same-size files share a fingerprint and their full hashes come out
                // A, A, B and C; this yields one group of two files with hash A, and B and C are
                // discarded.
                foreach (var (fullHash, exactGroup) in fullHashMap)
                {
                    if (exactGroup.Count > 1)
                    {
                        duplicates.Add(new DuplicateGroup
                        {
                            FileSizeBytes = size,
                            Hash = fullHash,
                            Files = exactGroup
                        });
                    }
                }
            }
        }

        progressRelay?.ReportPhase("Duplicate verification complete.");

        // Groups are ordered by the group's TotalWastedBytes, largest first.
        return duplicates
            .OrderByDescending(group => group.TotalWastedBytes)
            .ToList();
    }

    public async Task<bool> VerifyFilesStillMatchAsync(
        IReadOnlyList<string> paths,
        long expectedSizeBytes,
        string expectedSha256,
        CancellationToken ct = default)
    {
        // Invalid input returns false rather than throwing, because a set of fewer than two paths
        // cannot be a duplicate set.
        if (paths is null || paths.Count < 2 || expectedSizeBytes < 0 || string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }

        // Blank paths are dropped and case-insensitive de-duplication stops the same path listed
        // twice from counting as two matching files.
        var normalizedPaths = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedPaths.Count < 2)
        {
            return false;
        }

        // Each path gets a cheap size check before its full hash, and the loop stops at the first
        // mismatch.
        foreach (var path in normalizedPaths)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                var fileInfo = new FileInfo(path);
                // Refresh makes Exists and Length come from the current file state.
                fileInfo.Refresh();
                if (!fileInfo.Exists || fileInfo.Length != expectedSizeBytes)
                {
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Any I/O or access error is treated as no longer matching.
                return false;
            }

            var actualHash = await ComputeFullFileHashAsync(path, ct).ConfigureAwait(false);
            // The comparison ignores case, so a lowercase expected hash still matches the
            // uppercase hex from ComputeFullFileHashAsync.
            if (actualHash is null || !string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static async Task<string?> ComputePartialFingerprintAsync(string path, long fileSize, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: FingerprintChunkSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            if (fileSize <= FingerprintChunkSize * 2L)
            {
                // The cast to int is safe because fileSize is at most 8192 here.
                var bytes = new byte[(int)fileSize];
                var totalRead = 0;

                // ReadAsync may return fewer bytes than asked for, so the loop continues until the
                // buffer is full or a zero-byte read shows the file ended early.
                while (totalRead < bytes.Length)
                {
                    var read = await stream.ReadAsync(bytes.AsMemory(totalRead), ct).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    totalRead += read;
                }

                return Convert.ToHexString(SHA256.HashData(bytes.AsSpan(0, totalRead)));
            }

            // Example: for a 10,000-byte file, bytes 0–4095 fill the first half and bytes
            // 5904–9999 fill the second half.
            var combined = new byte[FingerprintChunkSize * 2];
            // A single read is not looped, so headRead can be less than the chunk size.
            var headRead = await stream.ReadAsync(combined.AsMemory(0, FingerprintChunkSize), ct).ConfigureAwait(false);

            stream.Seek(-FingerprintChunkSize, SeekOrigin.End);
            var tailRead = await stream.ReadAsync(combined.AsMemory(FingerprintChunkSize, FingerprintChunkSize), ct).ConfigureAwait(false);

            if (headRead == FingerprintChunkSize && tailRead == FingerprintChunkSize)
            {
                return Convert.ToHexString(SHA256.HashData(combined));
            }

            // After a short read, only the bytes actually read are copied together, so unfilled
            // zeros in the buffer never enter the hash.
            var trimmed = new byte[headRead + tailRead];
            Buffer.BlockCopy(combined, 0, trimmed, 0, headRead);
            Buffer.BlockCopy(combined, FingerprintChunkSize, trimmed, headRead, tailRead);
            return Convert.ToHexString(SHA256.HashData(trimmed));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any failure other than cancellation becomes null, which callers treat as "skip this
            // file".
            return null;
        }
    }

    private static async Task<string?> ComputeFullFileHashAsync(string path, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            // The whole stream is hashed through an 81920-byte buffer, so memory use does not grow
            // with file size.
            using var sha256 = SHA256.Create();
            var hash = await sha256.ComputeHashAsync(stream, ct).ConfigureAwait(false);
            return Convert.ToHexString(hash);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Forwards each traversal progress update unchanged and keeps a copy, so that ReportPhase can
    /// resend the latest counters with a new status message.
    /// </summary>
    private sealed class PhaseProgressRelay : IProgress<ScanProgress>
    {
        private readonly IProgress<ScanProgress> _target;
        private readonly object _gate = new();
        private ScanProgress _latest = new();

        public PhaseProgressRelay(IProgress<ScanProgress> target)
        {
            _target = target;
        }

        public void Report(ScanProgress value)
        {
            // The lock keeps _latest consistent between concurrent Report and ReportPhase calls.
            lock (_gate)
            {
                // A copy is stored, so later changes the sender makes to value do not alter the
                // snapshot.
                _latest = Clone(value);
            }

            _target.Report(value);
        }

        public void ReportPhase(string message)
        {
            ScanProgress snapshot;
            lock (_gate)
            {
                // Cloning again lets StatusMessage be set without touching _latest, and the report
                // is sent outside the lock.
                snapshot = Clone(_latest);
            }

            snapshot.StatusMessage = message;
            _target.Report(snapshot);
        }

        /// <summary>
        /// Copies each listed property into a new instance.
        /// </summary>
        private static ScanProgress Clone(ScanProgress source)
        {
            return new ScanProgress
            {
                CurrentPath = source.CurrentPath,
                ScannedFilesCount = source.ScannedFilesCount,
                ScannedDirectoriesCount = source.ScannedDirectoriesCount,
                TotalBytesScanned = source.TotalBytesScanned,
                SkippedCount = source.SkippedCount,
                ErrorCount = source.ErrorCount,
                Percentage = source.Percentage,
                EstimatedRemaining = source.EstimatedRemaining,
                StatusMessage = source.StatusMessage
            };
        }
    }
}
