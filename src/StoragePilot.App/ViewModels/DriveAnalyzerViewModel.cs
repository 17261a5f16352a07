/*
 * Drives a folder-size browser. It lists the ready drives, then scans one folder at a time through
 * the directory scanner and fills bindable collections with that folder's subfolders, its largest
 * files and a breadcrumb trail. Every navigation command sets CurrentPath and then calls
 * AnalyzePathInternalAsync. That method owns the cancellation source that CancelScan signals.
 * IsBusy, inherited from BaseViewModel, is the shared gate, so the navigation commands return
 * early while a scan runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.App.ViewModels;

public partial class DriveAnalyzerViewModel : BaseViewModel
{
    private readonly IDriveScanner _driveScanner;
    private readonly IDirectoryScanner _directoryScanner;
    private readonly ILogger<DriveAnalyzerViewModel> _logger;

    /// <summary>
    /// Non-null only while AnalyzePathInternalAsync is running, so CancelScan has something to
    /// cancel only during a scan.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public ObservableCollection<DriveInfoModel> Drives { get; } = new();

    [ObservableProperty]
    private DriveInfoModel? _selectedDrive;

    [ObservableProperty]
    private string _currentPath = string.Empty;

    [ObservableProperty]
    private DirectoryNode? _currentNode;

    [ObservableProperty]
    private bool _canNavigateUp;

    public ObservableCollection<DirectoryNode> Subdirectories { get; } = new();

    public ObservableCollection<FileEntry> Files { get; } = new();

    public ObservableCollection<DirectoryNode> Breadcrumbs { get; } = new();

    public DriveAnalyzerViewModel(
        IDriveScanner driveScanner,
        IDirectoryScanner directoryScanner,
        ILogger<DriveAnalyzerViewModel> logger)
    {
        _driveScanner = driveScanner;
        _directoryScanner = directoryScanner;
        _logger = logger;
        Title = "Storage Map";
    }

    [RelayCommand]
    public async Task LoadDrivesAsync()
    {
        if (IsBusy) return;

        IsBusy = true;
        StatusMessage = "Detecting drives...";
        try
        {
            var detectedDrives = await _driveScanner.GetDrivesAsync();
            Drives.Clear();
            
            foreach (var drive in detectedDrives.Where(x => x.IsReady))
            {
                Drives.Add(drive);
            }

            // An existing selection survives a reload. Otherwise the system drive is preferred,
            // falling back to the first listed drive.
            if (SelectedDrive == null && Drives.Count > 0)
            {
                SelectedDrive = Drives.FirstOrDefault(d => d.IsSystemDrive) ?? Drives[0];
            }

            // Auto-scans only on the first load, when no path has been analyzed yet. The internal
            // method is called directly because IsBusy is already true here, so the public
            // commands would return without scanning.
            if (SelectedDrive != null && string.IsNullOrEmpty(CurrentPath))
            {
                CurrentPath = SelectedDrive.RootDirectory;
                await AnalyzePathInternalAsync(CurrentPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load drives");
            StatusMessage = "Failed to discover drives.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void CancelScan()
    {
        // Skips the call once cancellation was already requested, or after the scan's finally
        // block has disposed and cleared the source.
        if (_scanCts != null && !_scanCts.IsCancellationRequested)
        {
            _logger.LogInformation("Cancellation requested for directory scan");
            _scanCts.Cancel();
            StatusMessage = "Cancelling scan...";
        }
    }

    [RelayCommand]
    public async Task AnalyzeSelectedDriveAsync()
    {
        if (SelectedDrive == null || IsBusy) return;

        CurrentPath = SelectedDrive.RootDirectory;
        // The trail is rebuilt by UpdateBreadcrumbs only after a successful scan, so a failed scan
        // leaves it empty.
        Breadcrumbs.Clear();
        await AnalyzePathInternalAsync(CurrentPath);
    }

    public async Task AnalyzePathAsync(string path)
    {
        if (IsBusy || string.IsNullOrWhiteSpace(path)) return;

        CurrentPath = path;
        Breadcrumbs.Clear();
        await AnalyzePathInternalAsync(path);
    }

    [RelayCommand]
    public async Task DrillDownAsync(DirectoryNode? targetNode)
    {
        if (targetNode == null || IsBusy) return;

        CurrentPath = targetNode.FullPath;
        await AnalyzePathInternalAsync(CurrentPath);
    }

    [RelayCommand]
    public async Task NavigateUpAsync()
    {
        // A drive root has no ParentPath, so going up stops there.
        if (IsBusy || string.IsNullOrEmpty(CurrentNode?.ParentPath)) return;

        // Safe to dereference because the guard above returned when CurrentNode or its ParentPath
        // was null or empty.
        CurrentPath = CurrentNode!.ParentPath!;
        await AnalyzePathInternalAsync(CurrentPath);
    }

    [RelayCommand]
    public async Task NavigateToBreadcrumbAsync(DirectoryNode? breadcrumbNode)
    {
        if (breadcrumbNode == null || IsBusy) return;

        CurrentPath = breadcrumbNode.FullPath;
        await AnalyzePathInternalAsync(CurrentPath);
    }

    [RelayCommand]
    public void OpenInExplorer(string? path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            ShellLauncher.OpenFolder(path);
        }
    }

    [RelayCommand]
    public void HighlightFileInExplorer(string? filePath)
    {
        if (!string.IsNullOrEmpty(filePath))
        {
            ShellLauncher.HighlightFile(filePath);
        }
    }

    private async Task AnalyzePathInternalAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        IsBusy = true;
        StatusMessage = $"Analyzing {path}...";
        ProgressPercentage = 0;

        // Cleared before scanning, so a cancelled or failed scan leaves both lists empty while
        // CurrentNode still holds the previous result.
        Subdirectories.Clear();
        Files.Clear();

        // A fresh source for each scan. The token is copied to a local so the scanner keeps it
        // even after the field is cleared.
        _scanCts = new CancellationTokenSource();
        var token = _scanCts.Token;

        // Progress<T> captures the synchronization context current at construction, so when it is
        // created on the UI thread these updates run there. An empty message keeps the last status
        // text.
        var progress = new Progress<ScanProgress>(p =>
        {
            if (!string.IsNullOrWhiteSpace(p.StatusMessage))
            {
                StatusMessage = p.StatusMessage;
            }
            ProgressPercentage = p.Percentage;
        });

        try
        {
            _logger.LogInformation("Scanning directory: {Path}", path);
            var resultNode = await _directoryScanner.ScanFolderSummaryAsync(path, progress, token);

            CurrentNode = resultNode;
            CanNavigateUp = !string.IsNullOrEmpty(resultNode.ParentPath);

            foreach (var subDir in resultNode.Subdirectories.OrderByDescending(s => s.TotalSizeBytes))
            {
                Subdirectories.Add(subDir);
            }

            // Only the 100 largest files are listed, while the status line still counts every
            // file. For example, a folder with 250 files shows 100 rows but reports 250 files.
            foreach (var file in resultNode.Files.OrderByDescending(f => f.SizeBytes).Take(100))
            {
                Files.Add(file);
            }

            UpdateBreadcrumbs(resultNode);

            StatusMessage = $"Ready: {resultNode.FormattedSize} in {resultNode.Subdirectories.Count} subfolders and {resultNode.Files.Count} files.";
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Directory scan cancelled by user.");
            StatusMessage = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to analyze path {Path}", path);
            StatusMessage = $"Unable to scan this location: {ex.Message}";
        }
        finally
        {
            // Disposing and nulling here makes CancelScan a no-op once the scan has finished.
            _scanCts?.Dispose();
            _scanCts = null;
            IsBusy = false;
        }
    }

    private void UpdateBreadcrumbs(DirectoryNode currentNode)
    {
        Breadcrumbs.Clear();

        // Break down the path into components
        var pathParts = new System.Collections.Generic.List<DirectoryNode>();
        try
        {
            // Walks up through Parent until it is null, inserting each level at the front so the
            // list runs from the root down. The root has no parent, so its full name becomes its
            // label. For example, C:\Users\Docs yields "C:\", "Users", "Docs".
            var dirInfo = new DirectoryInfo(currentNode.FullPath);
            while (dirInfo != null)
            {
                pathParts.Insert(0, new DirectoryNode
                {
                    Name = string.IsNullOrEmpty(dirInfo.Parent?.FullName) ? dirInfo.FullName : dirInfo.Name,
                    FullPath = dirInfo.FullName
                });
                dirInfo = dirInfo.Parent;
            }
        }
        catch
        {
            // If building the chain throws, the scanned node itself is added as a fallback entry.
            pathParts.Add(currentNode);
        }

        foreach (var part in pathParts)
        {
            Breadcrumbs.Add(part);
        }
    }
}
