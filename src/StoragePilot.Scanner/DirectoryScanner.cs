/*
 * Scans directory trees through an injected traversal service and turns its flat stream of entries
 * into file records or a tree of directory nodes with sizes and counts. EnumerateFilesAsync maps
 * ScanOptions into traversal options and streams only files. ScanDirectoryAsync builds one node
 * per folder, keyed by full path, as entries arrive. It then rolls totals upward deepest-first,
 * sorts children by size and sets each child's share of its parent. ScanFolderSummaryAsync lists
 * the root's immediate children first, then measures two of them at a time and reports progress
 * after each one.
 */
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace StoragePilot.Scanner
{
    /// <summary>
    /// Asynchronous file system scanner built on the traversal service.
    /// </summary>
    public sealed class DirectoryScanner : IDirectoryScanner, IFileScanner
    {
        private readonly IFileSystemTraversalService _traversal;
        /// <summary>
        /// How many child folders the summary scan measures at once; ScanDirectoryAsync also uses
        /// it as its traversal concurrency.
        /// </summary>
        private const int SummaryParallelFolders = 2;
        /// <summary>
        /// Concurrency handed to the traversal service for each single child folder the summary
        /// scan measures.
        /// </summary>
        private const int SummaryWorkersPerFolder = 4;

        public DirectoryScanner(IFileSystemTraversalService traversal)
        {
            _traversal = traversal;
        }

        /// <summary>
        /// Streams files lazily as the traversal yields them. EnumeratorCancellation lets a token
        /// supplied through WithCancellation reach ct.
        /// </summary>
        public async IAsyncEnumerable<FileEntry> EnumerateFilesAsync(
            string rootPath, 
            ScanOptions? options = null, 
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            options ??= new ScanOptions();
            var traversalOptions = CreateTraversalOptions(options);
            // Only files are requested here; the IsDirectory check below still drops any directory
            // the traversal yields anyway.
            traversalOptions.IncludeFiles = true;
            traversalOptions.IncludeDirectories = false;

            await foreach (var entry in _traversal.TraverseAsync(rootPath, traversalOptions, ct: ct).ConfigureAwait(false))
            {
                if (entry.IsDirectory)
                {
                    continue;
                }

                yield return ToFileEntry(entry);
            }
        }

        /// <summary>
        /// Scans a directory tree up to the given depth and aggregates sizes,
        /// file counts and directory counts into each node.
        /// </summary>
        public async Task<DirectoryNode> ScanDirectoryAsync(
            string rootPath, 
            int maxDepth = 3, 
            IProgress<ScanProgress>? progress = null, 
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(rootPath)) throw new ArgumentException("Root path cannot be empty.", nameof(rootPath));
            ct.ThrowIfCancellationRequested();

            // The normalized root is the key of the root node, so later parent lookups for
            // top-level folders must resolve to this same string.
            var normalizedRoot = Path.GetFullPath(rootPath);
            if (!Directory.Exists(normalizedRoot))
                throw new DirectoryNotFoundException($"Directory does not exist: {normalizedRoot}");

            var rootNode = new DirectoryNode
            {
                FullPath = normalizedRoot,
                Name = GetDisplayName(normalizedRoot),
                LastModified = SafeGetDirectoryLastWriteTimeUtc(normalizedRoot)
            };
            // Every folder node, keyed case-insensitively so the same folder reported with
            // different casing maps to one node.
            var nodes = new Dictionary<string, DirectoryNode>(StringComparer.OrdinalIgnoreCase)
            {
                [normalizedRoot] = rootNode
            };
            // Depth per node, used only to order the roll-up so the deepest folders are summed
            // into their parents first.
            var depths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                [normalizedRoot] = 0
            };
            // Paths already added to a parent's Subdirectories; both GetOrCreateNode and the
            // directory branch below can attach a node, and this set keeps each one from being
            // added twice.
            var attachedNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var traversalOptions = new FileSystemTraversalOptions
            {
                MaxDepth = Math.Max(0, maxDepth),
                MaxConcurrency = SummaryParallelFolders,
                IncludeFiles = true,
                IncludeDirectories = true,
                SkipReparsePoints = true
            };

            // Returns an existing node unchanged, so the depth and parent passed on a later call
            // are ignored. A new node is attached only if its parent node already exists;
            // otherwise the directory branch below attaches it when the folder's own entry
            // arrives.
            DirectoryNode GetOrCreateNode(string path, int depth, string? parentPath)
            {
                if (nodes.TryGetValue(path, out var existing))
                {
                    return existing;
                }

                var node = new DirectoryNode
                {
                    FullPath = path,
                    Name = GetDisplayName(path),
                    ParentPath = parentPath,
                    LastModified = SafeGetDirectoryLastWriteTimeUtc(path)
                };

                nodes[path] = node;
                depths[path] = depth;
                if (!string.IsNullOrWhiteSpace(parentPath) && nodes.TryGetValue(parentPath, out var parent)
                    && attachedNodes.Add(path))
                {
                    parent.Subdirectories.Add(node);
                }

                return node;
            }

            await foreach (var entry in _traversal.TraverseAsync(normalizedRoot, traversalOptions, progress, ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();

                if (entry.IsDirectory)
                {
                    // A folder may already have a node created from one of its files, so the
                    // traversal's parent path and timestamp overwrite the values read from disk or
                    // derived then.
                    var directoryNode = GetOrCreateNode(entry.FullPath, entry.Depth, entry.ParentPath);
                    directoryNode.ParentPath = entry.ParentPath;
                    directoryNode.LastModified = entry.LastModifiedUtc;

                    // Attaches nodes that GetOrCreateNode could not attach earlier because their
                    // parent was not known yet.
                    if (nodes.TryGetValue(entry.ParentPath, out var parent) && attachedNodes.Add(entry.FullPath))
                    {
                        parent.Subdirectories.Add(directoryNode);
                    }
                    continue;
                }

                // A file can arrive before its folder's own entry, so its folder node is created
                // on demand with a parent path derived from disk; GetParentPath returns null for
                // the root. Files add only to their direct folder here; descendants are summed in
                // below.
                var fileNode = GetOrCreateNode(entry.ParentPath, entry.Depth, GetParentPath(entry.ParentPath, normalizedRoot));
                fileNode.Files.Add(ToFileEntry(entry));
                fileNode.TotalSizeBytes += entry.SizeBytes;
                fileNode.FileCount++;
            }

            // Roll-up, skipping the root: deepest nodes first, so each node's totals already
            // include its descendants when they are added to its parent. Example: root/a/b with 5
            // bytes in b and 3 in a gives a 8 bytes and 1 directory, then root 8 bytes and 2
            // directories. A node with no recorded depth sorts as depth 0, and a node whose parent
            // is unknown adds to nothing.
            foreach (var node in nodes.Values
                .Where(node => !string.Equals(node.FullPath, normalizedRoot, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(node => depths.TryGetValue(node.FullPath, out var depth) ? depth : 0))
            {
                if (!string.IsNullOrWhiteSpace(node.ParentPath) && nodes.TryGetValue(node.ParentPath, out var parent))
                {
                    parent.TotalSizeBytes += node.TotalSizeBytes;
                    parent.FileCount += node.FileCount;
                    parent.DirectoryCount += 1 + node.DirectoryCount;
                }
            }

            foreach (var node in nodes.Values)
            {
                // Children are ordered largest first, with ties broken by name.
                if (node.Subdirectories.Count > 1)
                {
                    node.Subdirectories = node.Subdirectories
                        .OrderByDescending(child => child.TotalSizeBytes)
                        .ThenBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                foreach (var child in node.Subdirectories)
                {
                    // Share of the parent's total in percent, e.g. 50 of 200 bytes gives 25.0; an
                    // empty parent gives 0 so there is no division by zero.
                    child.PercentageOfParent = node.TotalSizeBytes > 0
                        ? (double)child.TotalSizeBytes / node.TotalSizeBytes * 100.0
                        : 0.0;
                }
            }

            return rootNode;
        }

        /// <summary>
        /// Lists the immediate children first, then measures a few child
        /// folders at a time, reporting progress as each one completes.
        /// </summary>
        public async Task<DirectoryNode> ScanFolderSummaryAsync(
            string rootPath,
            IProgress<ScanProgress>? progress = null,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new ArgumentException("Root path cannot be empty.", nameof(rootPath));
            ct.ThrowIfCancellationRequested();

            // The listing is synchronous file system work, so it runs on a pool thread; the token
            // only stops it from starting.
            var (rootNode, children) = await Task.Run(() => ListImmediateChildren(rootPath), ct).ConfigureAwait(false);
            // Progress totals start from the bytes of the root's own files, which the listing has
            // already counted.
            var measuredBytes = rootNode.TotalSizeBytes;
            var completed = 0;
            var measureOptions = new FileSystemTraversalOptions
            {
                MaxConcurrency = SummaryWorkersPerFolder,
                SkipReparsePoints = true
            };

            // At most two children are measured at once. Each worker writes only to its own child
            // node, so only the shared counters below need atomic updates.
            await Parallel.ForEachAsync(
                children,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = SummaryParallelFolders,
                    CancellationToken = ct
                },
                async (child, token) =>
                {
                    try
                    {
                        var measurement = await _traversal
                            .MeasureDirectoryAsync(child.FullPath, measureOptions, ct: token)
                            .ConfigureAwait(false);
                        child.TotalSizeBytes = measurement.TotalBytes;
                        // Counts are capped at int.MaxValue before the cast so a huge count is not
                        // truncated to a wrong value.
                        child.FileCount = (int)Math.Min(int.MaxValue, measurement.FileCount);
                        child.DirectoryCount = (int)Math.Min(int.MaxValue, measurement.DirectoryCount);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so ForEachAsync stops all workers; any other
                        // failure leaves the child with the values it had from the listing, which
                        // set no size or counts, and it still counts as completed.
                        throw;
                    }
                    catch
                    {
                        // Permission or transient I/O failures for one child should
                        // not halt the rest of the folder.
                    }

                    // Interlocked keeps the counters correct while workers finish concurrently.
                    // Percentage uses integer division, e.g. 3 of 8 folders reports 37.
                    var done = Interlocked.Increment(ref completed);
                    var total = Interlocked.Add(ref measuredBytes, child.TotalSizeBytes);
                    progress?.Report(new ScanProgress
                    {
                        CurrentPath = child.FullPath,
                        ScannedDirectoriesCount = done,
                        TotalBytesScanned = total,
                        Percentage = children.Count == 0 ? 100 : done * 100 / children.Count,
                        StatusMessage = $"Measured {done} of {children.Count} folders ({DriveInfoModel.FormatBytes(total)} so far)"
                    });
                }).ConfigureAwait(false);

            rootNode.Subdirectories = children
                .OrderByDescending(child => child.TotalSizeBytes)
                .ThenBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The root's own file bytes and counts from the listing are added to, not replaced.
            rootNode.TotalSizeBytes += children.Sum(child => child.TotalSizeBytes);
            rootNode.FileCount += children.Sum(child => child.FileCount);
            // Assigned rather than added: immediate children plus all their descendants, e.g.
            // three children holding 2, 0 and 5 folders give 10.
            rootNode.DirectoryCount = children.Count + children.Sum(child => child.DirectoryCount);

            foreach (var child in rootNode.Subdirectories)
            {
                child.PercentageOfParent = rootNode.TotalSizeBytes > 0
                    ? (double)child.TotalSizeBytes / rootNode.TotalSizeBytes * 100.0
                    : 0.0;
            }

            return rootNode;
        }

        /// <summary>
        /// Lists one level only. Files are counted straight into the root node, while folders
        /// become empty child nodes that the summary scan measures later.
        /// </summary>
        private static (DirectoryNode Root, List<DirectoryNode> Children) ListImmediateChildren(string rootPath)
        {
            var normalizedRoot = Path.GetFullPath(rootPath);
            var rootDirectory = new DirectoryInfo(normalizedRoot);
            if (!rootDirectory.Exists)
                throw new DirectoryNotFoundException($"Directory does not exist: {normalizedRoot}");

            var rootNode = new DirectoryNode
            {
                FullPath = normalizedRoot,
                Name = GetDisplayName(normalizedRoot),
                ParentPath = rootDirectory.Parent?.FullName,
                LastModified = SafeGetDirectoryLastWriteTimeUtc(normalizedRoot)
            };
            var children = new List<DirectoryNode>();
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None
            };

            foreach (var item in rootDirectory.EnumerateFileSystemInfos("*", options))
            {
                // Reparse points are skipped, so linked folders are never listed or measured.
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                if (item is DirectoryInfo directory)
                {
                    // These two system folders are left out of the children by name.
                    if (!string.Equals(directory.Name, "$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(directory.Name, "System Volume Information", StringComparison.OrdinalIgnoreCase))
                    {
                        children.Add(new DirectoryNode
                        {
                            FullPath = directory.FullName,
                            Name = directory.Name,
                            ParentPath = normalizedRoot,
                            LastModified = directory.LastWriteTimeUtc
                        });
                    }
                    continue;
                }

                if (item is FileInfo file)
                {
                    rootNode.Files.Add(new FileEntry
                    {
                        FullPath = file.FullName,
                        Name = file.Name,
                        Extension = file.Extension,
                        SizeBytes = file.Length,
                        LastModified = file.LastWriteTimeUtc,
                        LastAccessed = file.LastAccessTimeUtc,
                        IsDirectory = false
                    });
                    rootNode.TotalSizeBytes += file.Length;
                    rootNode.FileCount++;
                }
            }

            // The root's own files are stored largest first.
            rootNode.Files = rootNode.Files.OrderByDescending(file => file.SizeBytes).ToList();
            return (rootNode, children);
        }

        /// <summary>
        /// Maps ScanOptions onto traversal options, clamping negative depth and minimum size to 0.
        /// </summary>
        private static FileSystemTraversalOptions CreateTraversalOptions(ScanOptions source)
        {
            var options = new FileSystemTraversalOptions
            {
                MaxDepth = Math.Max(0, source.MaxDepth),
                MaxConcurrency = source.MaxConcurrentWorkers,
                MinFileSizeBytes = Math.Max(0, source.MinFileSizeBytes),
                SkipReparsePoints = true
            };

            foreach (var exclusion in source.ExcludedDirectories.Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                // A rooted exclusion such as /var/cache becomes a full-path prefix; a relative one
                // such as bin is matched as a folder name.
                if (Path.IsPathRooted(exclusion))
                {
                    options.ExcludedPathPrefixes.Add(Path.GetFullPath(exclusion));
                }
                else
                {
                    options.ExcludedDirectoryNames.Add(exclusion);
                }
            }

            return options;
        }

        /// <summary>
        /// Used only for entries that are not directories, so IsDirectory is fixed to false.
        /// </summary>
        private static FileEntry ToFileEntry(FileSystemEntry entry) => new()
        {
            FullPath = entry.FullPath,
            Name = entry.Name,
            Extension = entry.Extension,
            SizeBytes = entry.SizeBytes,
            LastModified = entry.LastModifiedUtc,
            LastAccessed = entry.LastAccessedUtc,
            IsDirectory = false
        };

        private static string GetDisplayName(string path)
        {
            // Trimming the trailing separator lets "/data/logs/" yield "logs"; a drive or
            // filesystem root has no file name, so the whole path is used instead.
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            return string.IsNullOrWhiteSpace(name) ? path : name;
        }

        private static DateTime SafeGetDirectoryLastWriteTimeUtc(string path)
        {
            try
            {
                return Directory.GetLastWriteTimeUtc(path);
            }
            catch
            {
                // DateTime.MinValue stands for an unreadable timestamp instead of letting the scan
                // fail.
                return DateTime.MinValue;
            }
        }

        private static string? GetParentPath(string path, string rootPath)
        {
            // The root gets no parent, so its node is neither attached to nor rolled up into
            // anything.
            if (string.Equals(path, rootPath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                return Directory.GetParent(path)?.FullName;
            }
            catch
            {
                return null;
            }
        }
    }
}
