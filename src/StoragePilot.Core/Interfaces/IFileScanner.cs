/*
 * Streams file entries under a root path, shaped by optional scan options.
 */
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    public interface IFileScanner
    {
        IAsyncEnumerable<FileEntry> EnumerateFilesAsync(string rootPath, ScanOptions? options = null, CancellationToken ct = default);
    }
}
