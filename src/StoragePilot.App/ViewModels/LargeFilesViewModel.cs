/*
 * Scans a chosen folder for the files the analyzer reports against a size threshold, streams them
 * into view, and lets the user reveal or move each one. ScanLargeFilesAsync reads items on a
 * worker thread and keeps up to 500 of them in a private list. It hands batches to the UI thread
 * through the main window's dispatcher, where the bound Files collection grows to at most 250
 * entries. When a scan ends or is cancelled, ApplyCategoryFilter rebuilds Files from the private
 * list. CancelScan reaches the running scan only through _scanCts, which exists only while a scan
 * is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.App.ViewModels;

public partial class LargeFilesViewModel : BaseViewModel
{
    private readonly ILargeFileAnalyzer _largeFileAnalyzer;
    /// <summary>
    /// Optional; when it is null, QuarantineItemAsync returns without doing anything.
    /// </summary>
    private readonly IQuarantineService? _quarantineService;
    private readonly ILogger<LargeFilesViewModel>? _logger;

    /// <summary>
    /// Created at the start of ScanLargeFilesAsync and disposed and nulled in its finally block, so
    /// CancelScan has nothing to cancel between scans.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    [ObservableProperty]
    private long _scannedFilesCount;

    [ObservableProperty]
    private long _totalDiscoveredBytes;

    [ObservableProperty]
    private bool _hasFiles;

    /// <summary>
    /// The bound, visible subset of the discovered files, capped at 250 entries both while
    /// streaming and after filtering.
    /// </summary>
    public ObservableCollection<LargeFileItem> Files { get; } = new();

    // Full collection of large files discovered (up to 500)
    private readonly List<LargeFileItem> _discoveredFiles = new();

    [ObservableProperty]
    private long _selectedThresholdBytes = 500L * 1024 * 1024; // Default 500 MB

    /// <summary>
    /// Only SetThreshold keeps this label in step with SelectedThresholdBytes; assigning the bytes
    /// directly leaves the label unchanged.
    /// </summary>
    [ObservableProperty]
    private string _formattedThreshold = "500 MB";

    [ObservableProperty]
    private string _searchPath = string.Empty;

    [ObservableProperty]
    private string _selectedCategory = "All";

    [ObservableProperty]
    private string _currentScanningPath = string.Empty;

    [ObservableProperty]
    private string _formattedTotalDiscovered = "0 B";

    [ObservableProperty]
    private bool _hasNoFiles = true;

    public LargeFilesViewModel(
        ILargeFileAnalyzer largeFileAnalyzer,
        IQuarantineService? quarantineService = null,
        ILogger<LargeFilesViewModel>? logger = null)
    {
        _largeFileAnalyzer = largeFileAnalyzer;
        _quarantineService = quarantineService;
        _logger = logger;

        Title = "Large File Analyzer";
        
        // Setup default downloads folder
        var downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Falls back to the profile root when there is no Downloads folder.
        SearchPath = Directory.Exists(downloadsPath) ? downloadsPath : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    // ─────────────────────────────────────────────────────────────
    // COMMANDS
    // ─────────────────────────────────────────────────────────────

    [RelayCommand]
    public void SetPreset(string preset)
    {
        // An unknown preset keeps the current path. "DriveD" falls back to C:\ when D:\ is absent.
        // The other presets are not checked for existence here; the scan validates the path.
        SearchPath = preset switch
        {
            "Downloads" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            "Desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "UserProfile" => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Videos" => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "Documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "DriveC" => @"C:\",
            "DriveD" => Directory.Exists(@"D:\") ? @"D:\" : @"C:\",
            _ => SearchPath
        };
    }

    [RelayCommand]
    public void SetThreshold(string thresholdMb)
    {
        // Non-numeric input is ignored, so both the threshold and its label stay as they were. For
        // example, "1536" gives 1,610,612,736 bytes and "1.5 GB", while "500" gives "500 MB".
        if (long.TryParse(thresholdMb, out var mb))
        {
            SelectedThresholdBytes = mb * 1024L * 1024L;
            // Format display
            FormattedThreshold = mb >= 1024 ? $"{mb / 1024.0:G2} GB" : $"{mb} MB";
        }
    }

    [RelayCommand]
    public void FilterCategory(string category)
    {
        SelectedCategory = category;
        // A running scan still adds to the list on a worker thread; it applies the filter when it ends.
        if (!IsBusy)
        {
            ApplyCategoryFilter();
        }
    }

    /// <summary>
    /// Rebuilds Files from scratch. "All" is matched exactly, and other categories are compared
    /// case-insensitively against each item's Category.
    /// </summary>
    private void ApplyCategoryFilter()
    {
        Files.Clear();
        var filtered = SelectedCategory == "All"
            ? _discoveredFiles
            : _discoveredFiles.Where(f => string.Equals(f.Category, SelectedCategory, StringComparison.OrdinalIgnoreCase));

        // Sorting before Take(250) shows the largest matches. During streaming, Files instead
        // holds the first 250 arrivals in discovery order.
        foreach (var item in filtered.OrderByDescending(f => f.SizeBytes).Take(250))
        {
            Files.Add(item);
        }

        HasFiles = Files.Count > 0;
        // Stays false while a scan runs, so the empty state is not shown mid-scan.
        HasNoFiles = !IsBusy && Files.Count == 0;
    }

    [RelayCommand]
    public void CancelScan()
    {
        // Skips the call when no scan is running or cancellation was already requested.
        if (_scanCts != null && !_scanCts.IsCancellationRequested)
        {
            _logger?.LogInformation("User requested cancellation of large file scan");
            _scanCts.Cancel();
            StatusMessage = "Cancelling scan...";
        }
    }

    [RelayCommand]
    public async Task ScanLargeFilesAsync()
    {
        // A second call during a scan returns at once, so only one token source exists at a time.
        if (IsBusy)
            return;

        var targetPath = SearchPath?.Trim();
        // A blank or missing path only sets a message; no scan state is reset.
        if (string.IsNullOrWhiteSpace(targetPath) || !Directory.Exists(targetPath))
        {
            StatusMessage = "Please specify a valid, existing directory.";
            return;
        }

        // Resets the counters and both lists before any result arrives.
        IsBusy = true;
        HasFiles = false;
        HasNoFiles = false;
        StatusMessage = "Scanning for large files...";
        CurrentScanningPath = targetPath;
        ScannedFilesCount = 0;
        TotalDiscoveredBytes = 0;
        FormattedTotalDiscovered = "0 B";
        Files.Clear();
        _discoveredFiles.Clear();

        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        // Progress<T> posts this callback to the synchronization context that is current when it
        // is created, not to the worker thread.
        var progress = new Progress<ScanProgress>(p =>
        {
            ScannedFilesCount = p.ScannedFilesCount;
            CurrentScanningPath = p.CurrentPath;
            StatusMessage = $"Scanned {p.ScannedFilesCount:N0} files... Found {_discoveredFiles.Count} large files";
        });

        try
        {
            // Passing ct means a scan cancelled before the worker starts never runs the loop.
            await Task.Run(async () =>
            {
                // Holds items found since the last dispatch to the UI.
                var batch = new List<LargeFileItem>();
                var lastUiDispatch = Environment.TickCount64;

                await foreach (var item in _largeFileAnalyzer.FindLargeFilesAsync(targetPath, SelectedThresholdBytes, progress, ct))
                {
                    _discoveredFiles.Add(item);
                    batch.Add(item);

                    var now = Environment.TickCount64;
                    // Flushes when more than 200 ms have passed since the last dispatch or 15
                    // items are pending. For example, 15 quick hits flush at once, and a lone hit
                    // 250 ms after the previous flush also flushes. The time is only checked when
                    // an item arrives.
                    if (now - lastUiDispatch > 200 || batch.Count >= 15)
                    {
                        lastUiDispatch = now;
                        // Copied so the queued callback keeps its items after batch is cleared.
                        var itemsToAdd = batch.ToList();
                        // Summed on this worker, the only thread adding to the list during the scan.
                        var discoveredBytes = _discoveredFiles.Sum(f => f.SizeBytes);
                        batch.Clear();

                        // If there is no main window or dispatcher, this batch never reaches
                        // Files. The rebuild after the scan still includes it.
                        App.MainWindow?.DispatcherQueue?.TryEnqueue(() =>
                        {
                            foreach (var it in itemsToAdd)
                            {
                                if (Files.Count < 250)
                                {
                                    Files.Add(it);
                                }
                            }
                            TotalDiscoveredBytes = discoveredBytes;
                            FormattedTotalDiscovered = DriveInfoModel.FormatBytes(TotalDiscoveredBytes);
                            HasFiles = Files.Count > 0;
                        });
                    }

                    // Stops the stream after 500 items. Any items not yet flushed go out in the
                    // flush after the loop.
                    if (_discoveredFiles.Count >= 500)
                        break;
                }

                // Final flush
                if (batch.Count > 0)
                {
                    // Sends the leftover items (fewer than 15) to the UI without updating totals;
                    // the totals are recomputed after the worker returns.
                    var itemsToAdd = batch.ToList();
                    App.MainWindow?.DispatcherQueue?.TryEnqueue(() =>
                    {
                        foreach (var it in itemsToAdd)
                        {
                            if (Files.Count < 250)
                            {
                                Files.Add(it);
                            }
                        }
                    });
                }
            }, ct);

            // Final updates
            TotalDiscoveredBytes = _discoveredFiles.Sum(f => f.SizeBytes);
            FormattedTotalDiscovered = DriveInfoModel.FormatBytes(TotalDiscoveredBytes);
            // Replaces the streamed discovery order with the largest-first, category-filtered
            // view. IsBusy is still true here, so HasNoFiles waits for the finally block.
            ApplyCategoryFilter();
            StatusMessage = $"Scan completed. Found {_discoveredFiles.Count} large files ({FormattedTotalDiscovered}).";
        }
        catch (OperationCanceledException)
        {
            // Partial results are kept and shown. The byte total is not recomputed here, so it
            // keeps the value from the last dispatched batch.
            StatusMessage = $"Scan cancelled. Showing {_discoveredFiles.Count} discovered files.";
            ApplyCategoryFilter();
        }
        catch (Exception ex)
        {
            // Other failures leave Files as it was streamed, without the filtering pass.
            _logger?.LogError(ex, "Failed to scan large files in {Path}", targetPath);
            StatusMessage = "Error during scan: " + ex.Message;
        }
        finally
        {
            // Clears the token source so CancelScan and the next scan see no old token. The
            // empty-state flags are recomputed now that IsBusy is false.
            _scanCts?.Dispose();
            _scanCts = null;
            IsBusy = false;
            HasFiles = Files.Count > 0;
            HasNoFiles = Files.Count == 0;
        }
    }

    [RelayCommand]
    public void RevealInExplorer(LargeFileItem? item)
    {
        // A null item or an empty path is ignored.
        if (item != null && !string.IsNullOrEmpty(item.FullPath))
        {
            ShellLauncher.HighlightFile(item.FullPath);
        }
    }

    [RelayCommand]
    public async Task QuarantineItemAsync(LargeFileItem? item)
    {
        if (item == null || _quarantineService == null)
            return;

        try
        {
            // The item leaves both lists only after the service call completes. If the call
            // throws, both lists and the totals stay unchanged.
            await _quarantineService.QuarantineFileAsync(item.FullPath, item.Category);
            _discoveredFiles.Remove(item);
            Files.Remove(item);
            // The total is recomputed from the remaining discovered files, which can include items
            // not shown in Files.
            TotalDiscoveredBytes = _discoveredFiles.Sum(f => f.SizeBytes);
            FormattedTotalDiscovered = DriveInfoModel.FormatBytes(TotalDiscoveredBytes);
            HasFiles = Files.Count > 0;
            HasNoFiles = Files.Count == 0;
            StatusMessage = $"Moved '{item.FileName}' to Bin.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to quarantine large file {Path}", item.FullPath);
            StatusMessage = "Failed to move file to Bin: " + ex.Message;
        }
    }
}
