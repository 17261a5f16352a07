/*
 * Streams files under a root directory that meet a minimum size, using an injected traversal set
 * to return files only. Each entry it yields becomes a LargeFileItem with a lowercased extension
 * and a category label. Cancellation requested through WithCancellation on the returned stream
 * reaches the traversal through the EnumeratorCancellation token.
 */
using System.Runtime.CompilerServices;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Scanner;

public sealed class LargeFileScanner : ILargeFileAnalyzer
{
    private readonly IFileSystemTraversalService _traversal;

    public LargeFileScanner(IFileSystemTraversalService traversal)
    {
        _traversal = traversal;
    }

    public async IAsyncEnumerable<LargeFileItem> FindLargeFilesAsync(
        string rootPath,
        long minSizeBytes,
        IProgress<ScanProgress>? progress = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A negative minimum such as -5 is clamped and passed as 0. Reparse points are skipped and
        // depth is capped at 64.
        var options = new FileSystemTraversalOptions
        {
            MaxDepth = 64,
            MaxConcurrency = 2,
            MinFileSizeBytes = Math.Max(0, minSizeBytes),
            IncludeFiles = true,
            IncludeDirectories = false,
            SkipReparsePoints = true
        };

        await foreach (var entry in _traversal.TraverseAsync(rootPath, options, progress, ct).ConfigureAwait(false))
        {
            // Checks each entry even though IncludeDirectories is false, so only files are ever
            // yielded.
            if (entry.IsDirectory)
            {
                continue;
            }

            yield return new LargeFileItem
            {
                FullPath = entry.FullPath,
                FileName = entry.Name,
                Extension = entry.Extension.ToLowerInvariant(),
                SizeBytes = entry.SizeBytes,
                LastModified = entry.LastModifiedUtc,
                LastAccessed = entry.LastAccessedUtc,
                Category = ClassifyExtension(entry.Extension)
            };
        }
    }

    private static string ClassifyExtension(string ext)
    {
        // Lowercasing makes matching case-insensitive, so ".MP4" maps to Videos. Unlisted or empty
        // extensions fall to Other.
        return ext.ToLowerInvariant() switch
        {
            ".iso" or ".vhd" or ".img" or ".vhdx" => "Disk Images",
            ".wmv" or ".mp4" or ".mkv" or ".mov" or ".avi" => "Videos",
            ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "Archives",
            ".msi" or ".exe" => "Binaries & Installers",
            ".dmp" or ".bak" => "Backups & Dumps",
            ".vdi" => "Virtual Machines",
            ".psd" or ".raw" or ".png" or ".ai" => "High-Res Media",
            ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx" => "Documents",
            _ => "Other"
        };
    }
}
