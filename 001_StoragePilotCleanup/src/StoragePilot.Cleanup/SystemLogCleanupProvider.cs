using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.Cleanup;

/// <summary>Old log files Windows leaves under its Logs folder (CBS, DISM, setup and update logs).</summary>
public class SystemLogCleanupProvider : ICleanupProvider
{
    private const int StaleAfterDays = 30;
    private static readonly string[] LogPatterns = ["*.log", "*.etl"];

    private readonly ISafetyEngine _safetyEngine;

    public string ProviderId => "SystemLogProvider";
    public string DisplayName => "Old Windows Log Files";
    public CleanupCategory Category => CleanupCategory.SystemLogs;

    public SystemLogCleanupProvider(ISafetyEngine safetyEngine)
    {
        _safetyEngine = safetyEngine;
    }

    public Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var windowsPath = WindowsKnownFolders.GetWindowsPath();
        var logsPath = string.IsNullOrWhiteSpace(windowsPath) ? string.Empty : Path.Combine(windowsPath, "Logs");
        if (!Directory.Exists(logsPath))
        {
            return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
        }

        var cutoff = DateTime.UtcNow.AddDays(-StaleAfterDays);
        var logs = new DirectoryInfo(logsPath);
        foreach (var file in LogPatterns.SelectMany(pattern => logs.EnumerateFiles(pattern, CleanupProviderSafety.RecursiveNoReparseOptions)))
        {
            ct.ThrowIfCancellationRequested();
            if (file.LastWriteTimeUtc > cutoff || _safetyEngine.IsReparsePoint(file.FullName))
            {
                continue;
            }

            items.Add(new CleanupItem
            {
                Path = file.FullName,
                DisplayName = file.Name,
                Category = Category,
                SizeBytes = file.Length,
                RiskLevel = RiskLevel.Safe,
                Reason = $"Windows log file not written for at least {StaleAfterDays} days.",
                Provider = ProviderId,
                RequiresElevation = true,
                IsRecoverable = true,
                LastModified = file.LastWriteTimeUtc
            });
        }

        return Task.FromResult<IReadOnlyList<CleanupItem>>(items);
    }

    public Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default)
    {
        var result = new CleanupResult { ItemId = item.Id, Path = item.Path, Status = CleanupItemStatus.Skipped };
        if (!CleanupProviderSafety.TryRevalidate(_safetyEngine, item.Path, result))
        {
            return Task.FromResult(result);
        }

        try
        {
            var file = new FileInfo(item.Path);
            if (file.Exists)
            {
                var length = file.Length;
                file.Delete();
                result.Status = CleanupItemStatus.Success;
                result.BytesFreed = length;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            result.Status = CleanupItemStatus.PermissionDenied;
            result.ErrorMessage = ex.Message;
        }
        catch (IOException ex)
        {
            result.Status = CleanupItemStatus.Locked;
            result.ErrorMessage = ex.Message;
        }

        return Task.FromResult(result);
    }
}
