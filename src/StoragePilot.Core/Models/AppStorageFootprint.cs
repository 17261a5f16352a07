/*
 * Models an installed app's disk use as its program size plus the sizes of its data folders, and
 * turns these into display text. AppDataFolder holds one measured folder. AppStorageFootprint sums
 * the folders into DataBytes, adds InstallBytes to get TotalBytes, and formats each value with
 * DriveInfoModel.FormatBytes.
 */
namespace StoragePilot.Core.Models;

public sealed class AppDataFolder
{
    public required string Path { get; init; }
    public long SizeBytes { get; init; }
    public string FormattedSize => DriveInfoModel.FormatBytes(SizeBytes);
}

public sealed class AppStorageFootprint
{
    public required InstalledApp App { get; init; }
    public long InstallBytes { get; init; }
    public bool InstallSizeIsEstimate { get; init; }
    public IReadOnlyList<AppDataFolder> DataFolders { get; init; } = [];
    /// <summary>
    /// Recomputed on every read. An empty folder list gives 0, so TotalBytes then equals
    /// InstallBytes.
    /// </summary>
    public long DataBytes => DataFolders.Sum(folder => folder.SizeBytes);
    public long TotalBytes => InstallBytes + DataBytes;
    public string Name => App.Name;
    public bool CanUninstall => App.CanUninstall;
    public string Publisher => App.Publisher;
    public string Source => App.Source;
    public string FormattedTotal => DriveInfoModel.FormatBytes(TotalBytes);
    /// <summary>
    /// When InstallSizeIsEstimate is set, " (Windows estimate)" is appended after the formatted
    /// size.
    /// </summary>
    public string FormattedInstall =>
        DriveInfoModel.FormatBytes(InstallBytes) + (InstallSizeIsEstimate ? " (Windows estimate)" : string.Empty);
    public string FormattedData =>
        DataFolders.Count == 0 ? "No data folders found" : DriveInfoModel.FormatBytes(DataBytes);
    public string InstallDateText => App.InstallDate?.ToString("yyyy-MM-dd") ?? "Unknown";
    /// <summary>
    /// With no data folders, the middle segment reads "No data folders found" instead of a size,
    /// and a missing install date shows as "Unknown".
    /// </summary>
    public string Detail => DataFolders.Count == 0
        ? $"Program {FormattedInstall} • No data folders found • Installed {InstallDateText}"
        : $"Program {FormattedInstall} • Data {FormattedData} • Installed {InstallDateText}";
}
