/*
 * Lists drives, optionally reporting progress, and looks up a single drive by letter or path,
 * where the result may be null.
 */
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    public interface IDriveScanner
    {
        Task<IReadOnlyList<DriveInfoModel>> GetDrivesAsync(CancellationToken ct = default);
        Task<IReadOnlyList<DriveInfoModel>> GetDrivesAsync(IProgress<ScanProgress>? progress, CancellationToken ct = default);
        Task<DriveInfoModel?> GetDriveAsync(string driveLetterOrPath, CancellationToken ct = default);
    }
}
