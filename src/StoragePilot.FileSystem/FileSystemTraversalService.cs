/*
 * Walks a directory tree breadth-first with a small pool of workers, either streaming each found
 * file and directory to the caller or only adding up file counts and bytes. Both public methods
 * clamp the options into settings and check the root first, then seed a bounded work channel with
 * the root. Workers take directories from that channel, list one level each, and queue
 * subdirectories. A shared pending counter closes the work channel once every queued directory is
 * done. TraverseAsync also pushes results through a bounded output channel, so a slow reader holds
 * the workers back, while a thread-safe counter object collects totals and rate-limits progress
 * reports.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.FileSystem;

/// <summary>
/// Streams filesystem entries while using a bounded worker pool for recursive traversal.
/// Enumeration is strictly single-level: each directory is opened exactly once.
/// The producer pipeline is paced by work and output channels so large scans do not load all entries into memory.
/// </summary>
public sealed class FileSystemTraversalService : IFileSystemTraversalService
{
    /// <summary>
    /// Upper bound for the worker count; a requested concurrency of 16 becomes 4, and 0 becomes 1.
    /// </summary>
    private const int MaxSupportedWorkers = 4;
    private const int MaxSupportedDepth = 256;
    private const int ProgressIntervalMs = 125;

    /// <summary>
    /// Shared by both listing helpers: one level only, unreadable entries dropped silently, and
    /// since no attributes are skipped, hidden and system entries are listed too.
    /// </summary>
    private static readonly EnumerationOptions SingleLevelOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.None,
        BufferSize = 65536
    };

    /// <summary>
    /// One listed entry copied out of the enumerator's ref struct, so it can outlive the
    /// enumeration step; Length is forced to 0 for directories.
    /// </summary>
    private readonly record struct RawEntry(
        string FullPath,
        string Name,
        FileAttributes Attributes,
        long Length,
        DateTime LastWriteTimeUtc,
        DateTime LastAccessTimeUtc);

    /// <summary>
    /// Measurement-only entry: DirectoryPath is non-null exactly for directories, which is how the
    /// caller tells files from directories.
    /// </summary>
    private readonly record struct MeasureEntry(
        string? DirectoryPath,
        string Name,
        FileAttributes Attributes,
        long Length);

    /// <summary>
    /// A directory waiting to be listed; Depth is 0 for the root and grows by one per level.
    /// </summary>
    private readonly record struct DirectoryWorkItem(string Path, int Depth);

    private sealed class TraversalSettings
    {
        public required int MaxDepth { get; init; }
        public required int MaxConcurrency { get; init; }
        public required int WorkQueueCapacity { get; init; }
        public required int OutputBufferCapacity { get; init; }
        public required long MinFileSizeBytes { get; init; }
        public required bool IncludeFiles { get; init; }
        public required bool IncludeDirectories { get; init; }
        public required bool SkipReparsePoints { get; init; }
        public required bool SkipDotPrefixedDirectories { get; init; }
        public required bool EmitExcludedDirectories { get; init; }
        public required HashSet<string> ExcludedDirectoryNames { get; init; }
        public required string[] ExcludedPathPrefixes { get; init; }

        /// <summary>
        /// Clamps every number into a supported range (for example a work capacity of 10 becomes
        /// 16, and a negative minimum size becomes 0). Prefixes are made absolute, lose any
        /// trailing separator, and are deduplicated without regard to case, so "/data/cache/" and
        /// "/data/cache" become one entry.
        /// </summary>
        public static TraversalSettings Create(FileSystemTraversalOptions source)
        {
            string[] prefixes = source.ExcludedPathPrefixes
                .Where(static path => !string.IsNullOrWhiteSpace(path))
                .Select(static path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return new TraversalSettings
            {
                MaxDepth = Math.Clamp(source.MaxDepth, 0, MaxSupportedDepth),
                MaxConcurrency = Math.Clamp(source.MaxConcurrency, 1, MaxSupportedWorkers),
                WorkQueueCapacity = Math.Clamp(source.WorkQueueCapacity, 16, 4096),
                OutputBufferCapacity = Math.Clamp(source.OutputBufferCapacity, 16, 8192),
                MinFileSizeBytes = Math.Max(0L, source.MinFileSizeBytes),
                IncludeFiles = source.IncludeFiles,
                IncludeDirectories = source.IncludeDirectories,
                SkipReparsePoints = source.SkipReparsePoints,
                SkipDotPrefixedDirectories = source.SkipDotPrefixedDirectories,
                EmitExcludedDirectories = source.EmitExcludedDirectories,
                ExcludedDirectoryNames = new HashSet<string>(source.ExcludedDirectoryNames, StringComparer.OrdinalIgnoreCase),
                ExcludedPathPrefixes = prefixes
            };
        }

        /// <summary>
        /// A directory is excluded by an exact name match (case-insensitive), by a leading dot when
        /// that option is on, or by sitting at or under an excluded path prefix.
        /// </summary>
        public bool ShouldExcludeDirectory(string fullPath, string name)
        {
            if (ExcludedDirectoryNames.Contains(name))
            {
                return true;
            }

            if (SkipDotPrefixedDirectories && name.StartsWith(".", StringComparison.Ordinal))
            {
                return true;
            }

            foreach (string prefix in ExcludedPathPrefixes)
            {
                if (IsSamePathOrChild(fullPath, prefix))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The prefix must be followed by a separator, so with prefix "/data/cache" the path
        /// "/data/cache/x" matches while "/data/cached" does not.
        /// </summary>
        private static bool IsSamePathOrChild(string path, string prefix)
        {
            string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (string.Equals(normalized, prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return normalized.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(prefix + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Counters updated by several workers at once through Interlocked, plus the timestamp that
    /// limits how often progress is reported.
    /// </summary>
    private sealed class TraversalState
    {
        private readonly IProgress<ScanProgress>? _progress;
        private long _files;
        private long _directories;
        private long _bytes;
        private long _skipped;
        private long _errors;
        private long _lastProgressTick;

        public TraversalState(IProgress<ScanProgress>? progress)
        {
            _progress = progress;
            // Starting one interval in the past lets the first unforced report go out at once.
            _lastProgressTick = Environment.TickCount64 - ProgressIntervalMs;
        }

        public void IncrementFiles(long bytes)
        {
            Interlocked.Increment(ref _files);
            // Files of size zero or less add to the file count but not to the byte total.
            if (bytes > 0L)
            {
                Interlocked.Add(ref _bytes, bytes);
            }
        }

        public void IncrementDirectories()
        {
            Interlocked.Increment(ref _directories);
        }

        public (long Files, long Bytes) Snapshot()
        {
            return (Interlocked.Read(ref _files), Interlocked.Read(ref _bytes));
        }

        public void IncrementSkipped()
        {
            Interlocked.Increment(ref _skipped);
        }

        public void IncrementErrors()
        {
            Interlocked.Increment(ref _errors);
        }

        /// <summary>
        /// Unforced calls report at most once per ProgressIntervalMs across all threads; forced
        /// calls always report and restart the interval.
        /// </summary>
        public void Report(string currentPath, bool force = false, string? statusMessage = null)
        {
            if (_progress is null)
            {
                return;
            }

            long now = Environment.TickCount64;
            if (!force)
            {
                long previous = Volatile.Read(ref _lastProgressTick);
                // Only the thread whose CompareExchange moves the timestamp forward reports; any
                // thread that loses the race skips this round.
                if (now - previous < ProgressIntervalMs || Interlocked.CompareExchange(ref _lastProgressTick, now, previous) != previous)
                {
                    return;
                }
            }
            else
            {
                Interlocked.Exchange(ref _lastProgressTick, now);
            }

            // The counters are read one at a time, so a report can mix values from slightly
            // different moments.
            _progress.Report(new ScanProgress
            {
                CurrentPath = currentPath,
                ScannedFilesCount = Volatile.Read(ref _files),
                ScannedDirectoriesCount = Volatile.Read(ref _directories),
                TotalBytesScanned = Volatile.Read(ref _bytes),
                SkippedCount = Volatile.Read(ref _skipped),
                ErrorCount = Volatile.Read(ref _errors),
                StatusMessage = statusMessage ?? "Scanning " + currentPath
            });
        }
    }

    /// <summary>
    /// Yields entries as workers find them. Files whose size is below the minimum are counted but
    /// not yielded. Entries come in no fixed order, because several workers feed the same output
    /// channel.
    /// </summary>
    public async IAsyncEnumerable<FileSystemEntry> TraverseAsync(
        string rootPath,
        FileSystemTraversalOptions? options = null,
        IProgress<ScanProgress>? progress = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("Root path cannot be empty.", nameof(rootPath));
        }

        ct.ThrowIfCancellationRequested();
        TraversalSettings settings = TraversalSettings.Create(options ?? new FileSystemTraversalOptions());
        // Resolving and checking the root runs on the thread pool; a missing root or a rejected
        // reparse-point root throws here, before any worker starts.
        string normalizedRoot = await Task.Run(() => ValidateRoot(rootPath, settings.SkipReparsePoints), ct).ConfigureAwait(false);

        // Linked to the caller's token so the cleanup code below can stop workers on its own, even
        // when the caller never cancels.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancellationToken token = linkedCts.Token;

        // Write calls on the work queue never wait in practice, since they go through TryWrite;
        // the capacity only decides when a worker handles a child directory inline instead of
        // queueing it.
        var workOptions = new BoundedChannelOptions(settings.WorkQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = settings.MaxConcurrency == 1,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        };

        // Bounded output gives backpressure: once OutputBufferCapacity entries are unread, workers
        // wait in EmitAsync until the consumer catches up.
        var outputOptions = new BoundedChannelOptions(settings.OutputBufferCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = settings.MaxConcurrency == 1,
            AllowSynchronousContinuations = false
        };

        Channel<DirectoryWorkItem> work = Channel.CreateBounded<DirectoryWorkItem>(workOptions);
        Channel<FileSystemEntry> output = Channel.CreateBounded<FileSystemEntry>(outputOptions);
        var scanState = new TraversalState(progress);
        // Counts directories queued or in progress, starting with the root; reaching 0 means the
        // traversal is done.
        long pendingDirectories = 1;

        // The channel is new and empty and its capacity is at least 16, so this first write is
        // expected to succeed.
        if (!work.Writer.TryWrite(new DirectoryWorkItem(normalizedRoot, 0)))
        {
            throw new InvalidOperationException("Unable to initialize filesystem traversal queue.");
        }

        // TryWrite avoids an async wait when there is room; only a full buffer falls back to
        // WriteAsync, which can be cancelled through the linked token.
        ValueTask EmitAsync(FileSystemEntry entry)
        {
            return output.Writer.TryWrite(entry)
                ? ValueTask.CompletedTask
                : output.Writer.WriteAsync(entry, token);
        }

        // Called once for each directory finished. Completing the work writer at 0 ends every
        // worker's ReadAllAsync loop.
        void CompleteDirectoryIfDrained()
        {
            if (Interlocked.Decrement(ref pendingDirectories) == 0)
            {
                work.Writer.TryComplete();
            }
        }

        // Lists one directory and emits its entries. A failure to create the listing counts one
        // error and gives up on that directory; a failure during the loop counts one error but
        // keeps what was already emitted. Cancellation always propagates.
        async ValueTask ProcessDirectoryAsync(DirectoryWorkItem current)
        {
            token.ThrowIfCancellationRequested();

            IEnumerable<RawEntry> entries;
            try
            {
                entries = EnumerateRaw(current.Path);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                scanState.IncrementErrors();
                scanState.Report(current.Path);
                return;
            }

            int processedSinceProgress = 0;

            try
            {
                foreach ((string entryPath, string name, FileAttributes attributes, long fileLength, DateTime lastWriteTimeUtc, DateTime lastAccessTimeUtc) in entries)
                {
                    token.ThrowIfCancellationRequested();

                    bool isDirectory = (attributes & FileAttributes.Directory) != 0;
                    bool isReparsePoint = (attributes & FileAttributes.ReparsePoint) != 0;

                    // Skipped reparse points are neither emitted nor followed, whether they are
                    // files or directories.
                    if (settings.SkipReparsePoints && isReparsePoint)
                    {
                        scanState.IncrementSkipped();
                        continue;
                    }

                    if (isDirectory)
                    {
                        int nextDepth = current.Depth + 1;
                        // With MaxDepth 2, the root (0) queues children at 1 and grandchildren at
                        // 2, but a grandchild's subdirectories (3) are dropped without being
                        // counted or emitted. MaxDepth 0 keeps only the root's own files.
                        if (nextDepth > settings.MaxDepth)
                        {
                            continue;
                        }

                        bool excluded = settings.ShouldExcludeDirectory(entryPath, name);
                        // Excluded directories still add to the directory count, and to the
                        // skipped count below.
                        scanState.IncrementDirectories();

                        // A directory is emitted at the depth of its own level, while files below
                        // use their parent's depth.
                        if (settings.IncludeDirectories && (!excluded || settings.EmitExcludedDirectories))
                        {
                            await EmitAsync(new FileSystemEntry
                            {
                                FullPath = entryPath,
                                ParentPath = current.Path,
                                Name = name,
                                Extension = string.Empty,
                                SizeBytes = 0L,
                                LastModifiedUtc = lastWriteTimeUtc,
                                LastAccessedUtc = null,
                                Attributes = attributes,
                                Depth = nextDepth,
                                IsDirectory = true
                            }).ConfigureAwait(false);
                        }

                        if (excluded)
                        {
                            scanState.IncrementSkipped();
                            continue;
                        }

                        // Incremented before the child is queued, so the count cannot fall to 0
                        // while the child is still waiting.
                        Interlocked.Increment(ref pendingDirectories);
                        var child = new DirectoryWorkItem(entryPath, nextDepth);

                        // When the work queue is full, the child is handled inline on this worker.
                        // This bounds memory and avoids waiting on a queue that only workers like
                        // this one drain. The finally block then balances the increment above.
                        if (!work.Writer.TryWrite(child))
                        {
                            try
                            {
                                await ProcessDirectoryAsync(child).ConfigureAwait(false);
                            }
                            finally
                            {
                                CompleteDirectoryIfDrained();
                            }
                        }
                    }
                    else if (!settings.IncludeFiles)
                    {
                        // File counts stay accurate even when files are not emitted, but their
                        // bytes are not added.
                        scanState.IncrementFiles(0L);
                    }
                    else
                    {
                        scanState.IncrementFiles(fileLength);

                        if (fileLength >= settings.MinFileSizeBytes)
                        {
                            await EmitAsync(new FileSystemEntry
                            {
                                FullPath = entryPath,
                                ParentPath = current.Path,
                                Name = name,
                                Extension = Path.GetExtension(name),
                                SizeBytes = fileLength,
                                LastModifiedUtc = lastWriteTimeUtc,
                                LastAccessedUtc = lastAccessTimeUtc,
                                Attributes = attributes,
                                Depth = current.Depth,
                                IsDirectory = false
                            }).ConfigureAwait(false);
                        }
                    }

                    // Throttled progress is attempted every 64 entries, and once more when the
                    // directory is finished.
                    if (++processedSinceProgress >= 64)
                    {
                        scanState.Report(current.Path);
                        processedSinceProgress = 0;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                scanState.IncrementErrors();
            }

            scanState.Report(current.Path);
        }

        // The index argument is ignored; it only lets Select create one worker per slot.
        // Cancellation of the linked token ends the worker quietly, while other exceptions fault
        // its task.
        Task WorkerAsync(int _)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await foreach (DirectoryWorkItem current in work.Reader.ReadAllAsync(token).ConfigureAwait(false))
                    {
                        try
                        {
                            await ProcessDirectoryAsync(current).ConfigureAwait(false);
                        }
                        finally
                        {
                            // Runs even when processing throws, so pending reaches 0 and the
                            // traversal can still finish.
                            CompleteDirectoryIfDrained();
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
            }, CancellationToken.None);
        }

        Task[] workers = Enumerable.Range(0, settings.MaxConcurrency)
            .Select(WorkerAsync)
            .ToArray();

        // Waits for all workers and then completes the output channel, which ends the consumer
        // loop below.
        async Task ProduceAsync()
        {
            try
            {
                await Task.WhenAll(workers).ConfigureAwait(false);
                if (!token.IsCancellationRequested)
                {
                    scanState.Report(normalizedRoot, true, "Scan complete");
                }
                output.Writer.TryComplete();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                output.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                linkedCts.Cancel();
                work.Writer.TryComplete(ex);
                output.Writer.TryComplete(ex);
                throw;
            }
        }

        Task producerTask = ProduceAsync();

        try
        {
            // Reads with the caller's token, not the linked one, so only the caller's cancellation
            // interrupts this read directly.
            await foreach (FileSystemEntry entry in output.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                yield return entry;
            }
        }
        finally
        {
            // Runs on normal end, early break or disposal: it cancels the workers, including any
            // waiting in EmitAsync, then waits for the producer. Cancellation is swallowed here; a
            // worker fault is not.
            linkedCts.Cancel();
            work.Writer.TryComplete();

            try
            {
                await producerTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (linkedCts.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Totals bytes and file count under the root without building entries. Workers run synchronous
    /// listings and have no output channel, and the caller's token is used directly.
    /// </summary>
    public async Task<DirectoryMeasurement> MeasureDirectoryAsync(
        string rootPath,
        FileSystemTraversalOptions? options = null,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("Root path cannot be empty.", nameof(rootPath));
        }

        ct.ThrowIfCancellationRequested();
        TraversalSettings settings = TraversalSettings.Create(options ?? new FileSystemTraversalOptions());
        string normalizedRoot = await Task.Run(() => ValidateRoot(rootPath, settings.SkipReparsePoints), ct).ConfigureAwait(false);

        var workOptions = new BoundedChannelOptions(settings.WorkQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = settings.MaxConcurrency == 1,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        };

        Channel<DirectoryWorkItem> work = Channel.CreateBounded<DirectoryWorkItem>(workOptions);
        var scanState = new TraversalState(progress);
        long pendingDirectories = 1;
        // Counts only subdirectories that are followed, unlike the directory counter in scanState,
        // which also counts excluded ones. The root itself is not included.
        long directoryCount = 0;

        // The result is ignored; an empty new channel with capacity of at least 16 accepts the
        // root.
        work.Writer.TryWrite(new DirectoryWorkItem(normalizedRoot, 0));

        void CompleteDirectoryIfDrained()
        {
            if (Interlocked.Decrement(ref pendingDirectories) == 0)
            {
                work.Writer.TryComplete();
            }
        }

        // Synchronous version of the traversal's directory step: skipped reparse points, the depth
        // limit, exclusion and inline handling when the queue is full all work the same way. Any
        // non-cancellation exception, including one while opening the directory, counts one error
        // for this directory.
        void ProcessDirectory(DirectoryWorkItem current)
        {
            ct.ThrowIfCancellationRequested();

            int processedSinceProgress = 0;

            try
            {
                foreach (MeasureEntry entry in EnumerateForMeasurement(current.Path))
                {
                    bool isReparsePoint = (entry.Attributes & FileAttributes.ReparsePoint) != 0;

                    if (settings.SkipReparsePoints && isReparsePoint)
                    {
                        scanState.IncrementSkipped();
                        continue;
                    }

                    if (entry.DirectoryPath is null)
                    {
                        // Every file counts here; MinFileSizeBytes and IncludeFiles play no part
                        // in measurement.
                        scanState.IncrementFiles(entry.Length);
                    }
                    else
                    {
                        int nextDepth = current.Depth + 1;
                        if (nextDepth > settings.MaxDepth)
                        {
                            continue;
                        }

                        scanState.IncrementDirectories();

                        bool excluded = settings.ShouldExcludeDirectory(entry.DirectoryPath, entry.Name);

                        if (excluded)
                        {
                            scanState.IncrementSkipped();
                            continue;
                        }

                        Interlocked.Increment(ref directoryCount);
                        Interlocked.Increment(ref pendingDirectories);
                        var child = new DirectoryWorkItem(entry.DirectoryPath, nextDepth);

                        if (!work.Writer.TryWrite(child))
                        {
                            try
                            {
                                ProcessDirectory(child);
                            }
                            finally
                            {
                                CompleteDirectoryIfDrained();
                            }
                        }
                    }

                    // Cancellation is also checked every 256 entries, so a very large single
                    // directory stops promptly.
                    if (++processedSinceProgress >= 256)
                    {
                        ct.ThrowIfCancellationRequested();
                        scanState.Report(current.Path);
                        processedSinceProgress = 0;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                scanState.IncrementErrors();
            }

            scanState.Report(current.Path);
        }

        // Drains every queued item after each wakeup. Cancelling ct makes WaitToReadAsync throw,
        // and that exception reaches the WhenAll below.
        async Task WorkerAsync()
        {
            while (await work.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (work.Reader.TryRead(out DirectoryWorkItem current))
                {
                    try
                    {
                        ProcessDirectory(current);
                    }
                    finally
                    {
                        CompleteDirectoryIfDrained();
                    }
                }
            }
        }

        Task[] workers = Enumerable.Range(0, settings.MaxConcurrency)
            .Select(_ => Task.Run(WorkerAsync, CancellationToken.None))
            .ToArray();

        try
        {
            await Task.WhenAll(workers).ConfigureAwait(false);
        }
        finally
        {
            // Makes sure the channel is completed even when a worker fails or the scan is
            // cancelled before pending reaches 0.
            work.Writer.TryComplete();
        }

        // A scan cancelled after the workers finished still throws instead of returning totals.
        ct.ThrowIfCancellationRequested();
        scanState.Report(normalizedRoot, true, "Scan complete");

        var (files, bytes) = scanState.Snapshot();

        return new DirectoryMeasurement
        {
            TotalBytes = bytes,
            FileCount = files,
            DirectoryCount = Interlocked.Read(ref directoryCount)
        };
    }

    /// <summary>
    /// Lists one directory level and copies the data it needs out of each entry. Directories get a
    /// length of 0.
    /// </summary>
    private static IEnumerable<RawEntry> EnumerateRaw(string directory)
    {
        return new System.IO.Enumeration.FileSystemEnumerable<RawEntry>(
            directory,
            static (ref System.IO.Enumeration.FileSystemEntry entry) => new RawEntry(
                entry.ToFullPath(),
                entry.FileName.ToString(),
                entry.Attributes,
                entry.IsDirectory ? 0L : entry.Length,
                entry.LastWriteTimeUtc.UtcDateTime,
                entry.LastAccessTimeUtc.UtcDateTime),
            SingleLevelOptions);
    }

    /// <summary>
    /// File entries carry only attributes and length; their name is left null because the caller
    /// reads names only for directories.
    /// </summary>
    private static IEnumerable<MeasureEntry> EnumerateForMeasurement(string directory)
    {
        return new System.IO.Enumeration.FileSystemEnumerable<MeasureEntry>(
            directory,
            static (ref System.IO.Enumeration.FileSystemEntry entry) => entry.IsDirectory
                ? new MeasureEntry(entry.ToFullPath(), entry.FileName.ToString(), entry.Attributes, 0L)
                : new MeasureEntry(null, null!, entry.Attributes, entry.Length),
            SingleLevelOptions);
    }

    /// <summary>
    /// Returns the absolute root path. It throws if the directory does not exist, or if reparse
    /// points are being skipped and the root is one.
    /// </summary>
    private static string ValidateRoot(string rootPath, bool skipReparsePoints)
    {
        string normalizedRoot = Path.GetFullPath(rootPath);

        if (!Directory.Exists(normalizedRoot))
        {
            throw new DirectoryNotFoundException($"Directory does not exist: {normalizedRoot}");
        }

        if (skipReparsePoints && IsReparsePoint(normalizedRoot))
        {
            throw new InvalidOperationException("Cannot traverse a symbolic link, junction, or mount point as the root directory.");
        }

        return normalizedRoot;
    }

    /// <summary>
    /// Any failure while reading attributes counts as a reparse point, so an unreadable root is
    /// rejected when reparse points are skipped.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return true;
        }
    }
}
