/*
 * Lists the machine's drives as DriveInfoModel records and finds one by letter or path.
 * GetDrivesAsync runs the whole enumeration on a thread-pool task and reports progress before,
 * during and after the loop. GetDriveAsync reuses that full list and picks the entry whose root
 * matches the normalized input. The system drive is recognised by comparing each drive's root with
 * the root of Environment.SystemDirectory.
 */
using System.IO;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.Scanner;

/// <summary>
/// Windows implementation of <see cref="IDriveScanner"/> using <see cref="DriveInfo"/>.
/// </summary>
public class DriveScanner : IDriveScanner
{
    /// <inheritdoc />
    public Task<IReadOnlyList<DriveInfoModel>> GetDrivesAsync(CancellationToken ct = default)
    {
        // Passes no progress sink, so every progress?.Report call in the overload below does
        // nothing.
        return GetDrivesAsync(null, ct);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<DriveInfoModel>> GetDrivesAsync(IProgress<ScanProgress>? progress, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            List<DriveInfoModel> models = [];
            // The system directory's root loses its trailing separator, e.g. C:\Windows\system32
            // becomes C:\ and then C:, so it can be compared with each drive's trimmed root.
            string? systemRoot = Path.GetPathRoot(Environment.SystemDirectory)
                ?.TrimEnd(Path.DirectorySeparatorChar);

            ct.ThrowIfCancellationRequested();
            DriveInfo[] drives = DriveInfo.GetDrives();
            int totalDrives = drives.Length;
            int processedDrives = 0;
            progress?.Report(new ScanProgress { StatusMessage = "Discovering storage volumes...", Percentage = 0 });

            foreach (DriveInfo driveInfo in drives)
            {
                ct.ThrowIfCancellationRequested();
                // The count goes up before the try, so a drive that is later skipped still
                // advances the percentage.
                processedDrives++;

                // An exception anywhere in this body drops only this drive from the result, and
                // the loop moves on to the next one.
                try
                {
                    bool isReady = driveInfo.IsReady;
                    long totalBytes = 0;
                    long freeBytes = 0;
                    string volumeLabel = string.Empty;
                    string format = string.Empty;

                    string rootDirectory = driveInfo.RootDirectory.FullName;
                    string normalizedRoot = rootDirectory.TrimEnd(Path.DirectorySeparatorChar);
                    bool isSystem = systemRoot is not null &&
                                    normalizedRoot.Equals(systemRoot, StringComparison.OrdinalIgnoreCase);

                    // The percentage counts the drive now being inspected. With 3 drives, the
                    // second reports 2 / 3 * 100 = 66.67, which is truncated to 66.
                    progress?.Report(new ScanProgress
                    {
                        CurrentPath = driveInfo.Name,
                        StatusMessage = $"Inspecting drive {driveInfo.Name}...",
                        Percentage = totalDrives > 0 ? (int)(processedDrives / (double)totalDrives * 100) : 0
                    });

                    // A drive that is not ready still gets a model, with zero sizes and an empty
                    // label and format.
                    if (isReady)
                    {
                        try
                        {
                            totalBytes = driveInfo.TotalSize;
                            freeBytes = driveInfo.AvailableFreeSpace;
                            volumeLabel = driveInfo.VolumeLabel;
                            format = driveInfo.DriveFormat;
                        }
                        catch
                        {
                            // Keep zero sizes if the volume is briefly unavailable.
                        }
                    }

                    DriveTypeModel driveType = driveInfo.DriveType switch
                    {
                        DriveType.Fixed => DriveTypeModel.Fixed,
                        DriveType.Removable => DriveTypeModel.Removable,
                        DriveType.Network => DriveTypeModel.Network,
                        DriveType.Ram => DriveTypeModel.Ram,
                        DriveType.CDRom => DriveTypeModel.CdRom,
                        _ => DriveTypeModel.Unknown
                    };

                    string mediaType = DriveHardwareHelper.DetectMediaType(normalizedRoot, driveInfo.DriveType);

                    // A blank volume label is replaced by Local Disk on the system drive and by
                    // Storage Drive on any other drive.
                    models.Add(new DriveInfoModel
                    {
                        Name = driveInfo.Name,
                        RootDirectory = rootDirectory,
                        VolumeLabel = string.IsNullOrWhiteSpace(volumeLabel)
                            ? (isSystem ? "Local Disk" : "Storage Drive")
                            : volumeLabel,
                        DriveFormat = format,
                        TotalSizeBytes = totalBytes,
                        FreeSpaceBytes = freeBytes,
                        IsReady = isReady,
                        DriveType = driveType,
                        MediaType = mediaType,
                        IsSystemDrive = isSystem
                    });
                }
                catch
                {
                    // Skip inaccessible drives without failing the entire enumeration.
                }
            }

            progress?.Report(new ScanProgress { StatusMessage = $"Completed drive scan ({models.Count} drives detected).", Percentage = 100 });
            // The cast makes the lambda return IReadOnlyList, so Task.Run yields the task type the
            // method declares rather than Task<List<DriveInfoModel>>.
            return (IReadOnlyList<DriveInfoModel>)models;
        }, ct);
    }

    /// <inheritdoc />
    public async Task<DriveInfoModel?> GetDriveAsync(string driveLetterOrPath, CancellationToken ct = default)
    {
        // Blank input returns null before any drive is enumerated.
        if (string.IsNullOrWhiteSpace(driveLetterOrPath))
        {
            return null;
        }

        // Each lookup enumerates every drive again, because nothing is cached between calls.
        IReadOnlyList<DriveInfoModel> drives = await GetDrivesAsync(null, ct);
        // A full path is reduced to its root, e.g. D:\Games\x becomes D:\ and then D:.
        string? normalized = Path.GetPathRoot(driveLetterOrPath)?.TrimEnd(Path.DirectorySeparatorChar);

        // GetPathRoot gives an empty root for a relative input such as a bare letter. The raw text
        // is used instead, and a lone letter gets a colon, so D becomes D:.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = driveLetterOrPath.TrimEnd(Path.DirectorySeparatorChar);
            if (!normalized.EndsWith(':') && normalized.Length == 1)
            {
                normalized += ":";
            }
        }

        // The normalized text is compared, ignoring case, with both the trimmed root and the
        // trimmed name. Null means no drive matched.
        return drives.FirstOrDefault(d =>
            d.RootDirectory.TrimEnd(Path.DirectorySeparatorChar).Equals(normalized, StringComparison.OrdinalIgnoreCase) ||
            d.Name.TrimEnd(Path.DirectorySeparatorChar).Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }
}
