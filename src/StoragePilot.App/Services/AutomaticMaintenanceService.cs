/*
 * Runs opt-in cleanup while the app is open. StartAsync launches a loop that checks every 15
 * minutes whether the configured interval has passed since the last recorded run, and RunNowAsync
 * starts the same work on demand. Options and the last-run time are stored through the settings
 * service under the key constants. A run scans with the cleanup engine, keeps what
 * AutomaticMaintenancePolicy accepts, selects those items and cleans them. A one-slot semaphore
 * stops scheduled and manual runs from overlapping, and the state properties plus StateChanged
 * report progress.
 */
using Microsoft.Extensions.Logging;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.App.Services;

/// <summary>
/// User-controlled background maintenance for low-risk cleanup. It only runs while
/// the app is open and only executes the explicitly enabled cleanup categories.
/// </summary>
public sealed class AutomaticMaintenanceService
{
    public const string EnabledKey = "AutomaticMaintenance.Enabled";
    public const string IntervalHoursKey = "AutomaticMaintenance.IntervalHours";
    public const string CleanStaleTempKey = "AutomaticMaintenance.CleanStaleTemp";
    public const string CleanOldLogsKey = "AutomaticMaintenance.CleanOldLogs";
    public const string CleanBrowserCacheKey = "AutomaticMaintenance.CleanBrowserCache";
    public const string EmptyRecycleBinKey = "AutomaticMaintenance.EmptyRecycleBin";
    public const string LastRunUtcKey = "AutomaticMaintenance.LastRunUtc";

    private readonly ICleanupEngine _cleanupEngine;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<AutomaticMaintenanceService> _logger;
    /// <summary>
    /// Taken with a zero timeout, so a run that arrives while another is active is skipped and
    /// returns null instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private CancellationTokenSource? _lifetimeCts;
    /// <summary>
    /// Both fields are null until StartAsync and are reset by StopAsync; a non-null _loopTask marks
    /// the loop as started.
    /// </summary>
    private Task? _loopTask;

    /// <summary>
    /// Subscribers should not assume the UI thread, because state is set after
    /// ConfigureAwait(false) continuations.
    /// </summary>
    public event EventHandler? StateChanged;

    public bool IsRunning { get; private set; }
    public int ProgressPercentage { get; private set; }
    public string StatusMessage { get; private set; } = "Automatic maintenance is idle.";
    public DateTime? LastRunUtc { get; private set; }

    public AutomaticMaintenanceService(
        ICleanupEngine cleanupEngine,
        ISettingsService settingsService,
        ILogger<AutomaticMaintenanceService> logger)
    {
        _cleanupEngine = cleanupEngine;
        _settingsService = settingsService;
        _logger = logger;
    }

    public async Task<AutomaticMaintenanceOptions> LoadOptionsAsync(CancellationToken ct = default)
    {
        // Refreshing LastRunUtc here is a side effect that CheckIfDueAsync depends on.
        LastRunUtc = await _settingsService.GetSettingAsync<DateTime?>(LastRunUtcKey, null, ct).ConfigureAwait(false);
        // Interval is clamped to 6–168 hours, so a stored 2 becomes 6 and 500 becomes 168.
        // Defaults are disabled, 24 hours, temp and logs on, and browser cache and recycle bin
        // off.
        return new AutomaticMaintenanceOptions
        {
            Enabled = await _settingsService.GetSettingAsync(EnabledKey, false, ct),
            IntervalHours = Math.Clamp(await _settingsService.GetSettingAsync(IntervalHoursKey, 24, ct), 6, 168),
            CleanStaleTemp = await _settingsService.GetSettingAsync(CleanStaleTempKey, true, ct),
            CleanOldLogs = await _settingsService.GetSettingAsync(CleanOldLogsKey, true, ct),
            CleanBrowserCache = await _settingsService.GetSettingAsync(CleanBrowserCacheKey, false, ct),
            EmptyRecycleBin = await _settingsService.GetSettingAsync(EmptyRecycleBinKey, false, ct)
        };
    }

    public async Task SaveOptionsAsync(AutomaticMaintenanceOptions options, CancellationToken ct = default)
    {
        // Clamps the caller's object in place, so the caller also sees the stored value.
        options.IntervalHours = Math.Clamp(options.IntervalHours, 6, 168);
        await _settingsService.SetSettingAsync(EnabledKey, options.Enabled, ct);
        await _settingsService.SetSettingAsync(IntervalHoursKey, options.IntervalHours, ct);
        await _settingsService.SetSettingAsync(CleanStaleTempKey, options.CleanStaleTemp, ct);
        await _settingsService.SetSettingAsync(CleanOldLogsKey, options.CleanOldLogs, ct);
        await _settingsService.SetSettingAsync(CleanBrowserCacheKey, options.CleanBrowserCache, ct);
        await _settingsService.SetSettingAsync(EmptyRecycleBinKey, options.EmptyRecycleBin, ct);
    }

    public Task StartAsync()
    {
        // A second start is a no-op while a loop exists; the loop keeps running in the background
        // after this returns.
        if (_loopTask != null) return Task.CompletedTask;
        _lifetimeCts = new CancellationTokenSource();
        _loopTask = RunLoopAsync(_lifetimeCts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Does nothing if the loop was never started.
        if (_lifetimeCts == null) return;
        _lifetimeCts.Cancel();
        try
        {
            if (_loopTask != null) await _loopTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clearing both fields lets a later StartAsync create a fresh loop.
            _lifetimeCts.Dispose();
            _lifetimeCts = null;
            _loopTask = null;
        }
    }

    public async Task<CleanupSessionSummary?> RunNowAsync(CancellationToken ct = default)
    {
        var options = await LoadOptionsAsync(ct).ConfigureAwait(false);
        // Unlike the scheduled path, this skips the Enabled and interval checks.
        return await RunMaintenanceAsync(options, ct).ConfigureAwait(false);
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            // Checks once right away, so an overdue run does not wait for the first 15-minute
            // tick.
            await CheckIfDueAsync(ct).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(15));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await CheckIfDueAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The loop ends here while _loopTask stays set, so StartAsync does nothing until
            // StopAsync clears it.
            _logger.LogError(ex, "Automatic maintenance scheduler stopped unexpectedly");
            SetState(false, 0, "Automatic maintenance scheduler encountered an error.");
        }
    }

    private async Task CheckIfDueAsync(CancellationToken ct)
    {
        var options = await LoadOptionsAsync(ct).ConfigureAwait(false);
        if (!options.Enabled) return;
        // With a 24-hour interval, a run 20 hours ago is skipped and one 25 hours ago triggers
        // cleanup; a missing timestamp runs at once.
        if (LastRunUtc == null || DateTime.UtcNow - LastRunUtc.Value >= TimeSpan.FromHours(options.IntervalHours))
            await RunMaintenanceAsync(options, ct).ConfigureAwait(false);
    }

    private async Task<CleanupSessionSummary?> RunMaintenanceAsync(AutomaticMaintenanceOptions options, CancellationToken ct)
    {
        if (!await _runGate.WaitAsync(0, ct).ConfigureAwait(false)) return null;
        try
        {
            SetState(true, 0, "Checking safe cleanup locations...");
            // Engine progress is clamped to 0–100, and a blank engine message is replaced with a
            // generic one.
            var progress = new Progress<ScanProgress>(p =>
            {
                var status = string.IsNullOrWhiteSpace(p.StatusMessage) ? "Automatic maintenance is working..." : p.StatusMessage;
                SetState(true, Math.Clamp(p.Percentage, 0, 100), status);
            });

            var scanned = await _cleanupEngine.ScanAllAsync(progress, ct).ConfigureAwait(false);
            // One timestamp serves both the policy check and the last-run record when nothing is
            // eligible.
            var now = DateTime.UtcNow;
            var eligible = scanned.Where(item => AutomaticMaintenancePolicy.ShouldClean(item, options, now)).ToList();
            // Marks each eligible item selected before handing the list to the engine.
            foreach (var item in eligible) item.IsSelected = true;

            if (eligible.Count == 0)
            {
                // An empty check still counts as a run, so the interval restarts from now.
                LastRunUtc = now;
                await _settingsService.SetSettingAsync(LastRunUtcKey, LastRunUtc, ct).ConfigureAwait(false);
                SetState(false, 100, "Automatic maintenance checked the PC; nothing eligible needed cleanup.");
                return new CleanupSessionSummary();
            }

            var summary = await _cleanupEngine.ExecuteCleanupAsync(eligible, false, progress, ct).ConfigureAwait(false);
            // Taken after cleanup finishes, so it is later than the scan-time value used when
            // nothing is eligible.
            LastRunUtc = DateTime.UtcNow;
            await _settingsService.SetSettingAsync(LastRunUtcKey, LastRunUtc, ct).ConfigureAwait(false);
            SetState(false, 100, $"Automatic maintenance finished: {DriveInfoModel.FormatBytes(summary.TotalBytesRecovered)} reclaimed across {summary.SuccessfulCount} item(s).");
            return summary;
        }
        catch (OperationCanceledException)
        {
            SetState(false, 0, "Automatic maintenance was cancelled.");
            // Rethrown without saving LastRunUtc, so the loop's handler or RunNowAsync's caller
            // sees the cancellation.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Automatic maintenance failed");
            SetState(false, 0, "Automatic maintenance could not complete.");
            // LastRunUtc is not saved, so the next 15-minute check finds the run still due and
            // tries again.
            return null;
        }
        finally
        {
            // Only reached after a successful WaitAsync, because the early return comes before the
            // try block.
            _runGate.Release();
        }
    }

    private void SetState(bool running, int progress, string status)
    {
        IsRunning = running;
        ProgressPercentage = progress;
        StatusMessage = status;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
