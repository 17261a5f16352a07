/*
 * Drives each page's view model end to end through an AppHost started per test, with files created
 * in the host's temp tree. The pages covered are dashboard, drive analyzer, space insights, large
 * files, cleanup, developer artifacts, duplicates, recovery vault, settings and maintenance, plus
 * how pages report a missing or empty folder. Each test fetches its view models and services from
 * the host and runs the page's commands in the order a user would. It then checks the view model's
 * state together with the file system or the stored records.
 */
using Microsoft.EntityFrameworkCore;
using StoragePilot.App.Services;
using StoragePilot.App.ViewModels;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, which matters because SpaceInsights changes
/// a process-wide environment variable.
/// </summary>
[Collection(MachineScopeCollection.Name)]
public class ViewModelTests
{
    /// <summary>
    /// An int is enough here; sizes used for sparse files are widened with 60L or 2L before
    /// multiplying.
    /// </summary>
    private const int Mb = 1024 * 1024;

    [Fact]
    public async Task Dashboard_RefreshShowsDrivesTempTotalsAndProgressOnTheSharedBar()
    {
        using var host = await AppHost.StartAsync();
        host.Tree.File("temp/session.tmp", 1000);
        var dashboard = host.Get<DashboardViewModel>();

        await dashboard.LoadDashboardAsync();

        Assert.NotEmpty(dashboard.Drives);
        // The assertion relies on the host's temp location being the tree's temp folder, with
        // session.tmp as its only file.
        Assert.Equal(1000, dashboard.TemporaryFilesBytes);
        Assert.InRange(dashboard.HealthScore, 0, 100);
        // The shared progress bar lives on BaseViewModel and must read 100 once loading finishes.
        Assert.Equal(100, ((BaseViewModel)dashboard).ProgressPercentage);
    }

    [Fact]
    public async Task DriveAnalyzer_AnalyzesDrillsDownAndGoesUp()
    {
        using var host = await AppHost.StartAsync();
        string root = host.Tree.Dir("data");
        host.Tree.File("data/photos/a.jpg", 5000);
        host.Tree.File("data/photos/2024/b.jpg", 3000);
        host.Tree.File("data/notes/c.txt", 100);
        var analyzer = host.Get<DriveAnalyzerViewModel>();

        await analyzer.AnalyzePathAsync(root);
        // photos (8000 bytes including 2024) comes before notes (100 bytes), which is not
        // alphabetical order.
        Assert.Equal(new[] { "photos", "notes" }, analyzer.Subdirectories.Select(d => d.Name));

        // Drilling in makes photos current and lists only its direct children: the 2024 folder and
        // a.jpg.
        await analyzer.DrillDownAsync(analyzer.Subdirectories[0]);
        Assert.Equal(Path.Combine(root, "photos"), analyzer.CurrentPath);
        Assert.Equal("2024", Assert.Single(analyzer.Subdirectories).Name);
        Assert.Equal("a.jpg", Assert.Single(analyzer.Files).Name);

        await analyzer.NavigateUpAsync();
        // Going up restores the root node with both of its subdirectories.
        Assert.Equal(root, analyzer.CurrentNode!.FullPath);
        Assert.Equal(2, analyzer.Subdirectories.Count);
    }

    [Fact]
    public async Task SpaceInsights_AnalyzesAndCleansASafeLocation()
    {
        using var host = await AppHost.StartAsync();
        // The rules name Windows paths (%LOCALAPPDATA%\npm-cache). Off Windows a backslash is an ordinary
        // file-name character, so the expanded rule path is one folder named "local\npm-cache".
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(host.Tree.Root, "local"));
        // The finally block clears the variable even when an assertion fails.
        try
        {
            string npm = host.Tree.Dir("local\\npm-cache");
            host.Tree.Sparse("local\\npm-cache/_cacache/blob", 60L * Mb);
            var insights = host.Get<SpaceInsightsViewModel>();

            await insights.AnalyzeAsync();
            var cache = Assert.Single(insights.RedownloadItems, i => i.Rule.Id == "dev-npm");
            Assert.True(cache.CanClean);

            // Cleaning empties the cache folder but keeps the folder itself, and the cleaned item
            // drops out of RedownloadItems.
            await insights.CleanAsync([cache]);

            Assert.True(Directory.Exists(npm));
            Assert.Empty(Directory.EnumerateFileSystemEntries(npm));
            Assert.DoesNotContain(insights.RedownloadItems, i => i.Rule.Id == "dev-npm");
        }
        finally
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", null);
        }
    }

    [Fact]
    public async Task LargeFiles_ScansFiltersByCategoryAndMovesOneToTheVault()
    {
        using var host = await AppHost.StartAsync();
        string movie = host.Tree.Sparse("media/trip.mp4", 2L * Mb);
        host.Tree.Sparse("media/disk.iso", 3L * Mb);
        host.Tree.File("media/note.txt", 10);
        var largeFiles = host.Get<LargeFilesViewModel>();
        // The placeholder value shows that SetPreset overwrites SearchPath with the Desktop
        // folder.
        largeFiles.SearchPath = "unchanged";
        largeFiles.SetPreset("Desktop");
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), largeFiles.SearchPath);

        largeFiles.SearchPath = Path.Combine(host.Tree.Root, "media");
        // With threshold "1" the 2 MB and 3 MB sparse files are listed and the 10-byte note is
        // not.
        largeFiles.SetThreshold("1");
        await largeFiles.ScanLargeFilesAsync();
        Assert.Equal(2, largeFiles.Files.Count);

        largeFiles.FilterCategory("Videos");
        var video = Assert.Single(largeFiles.Files);
        // Quarantining moves the file, so its original path is gone and the vault's only record
        // keeps that path.
        await largeFiles.QuarantineItemAsync(video);

        Assert.False(File.Exists(movie));
        Assert.Equal(movie, Assert.Single(await host.Get<IQuarantineService>().GetQuarantinedItemsAsync()).OriginalPath);
    }

    [Fact]
    public async Task Cleanup_ScansAndCleansTheSelection()
    {
        using var host = await AppHost.StartAsync();
        string kept = host.Tree.File("temp/keep.tmp", 100);
        string cleaned = host.Tree.File("temp/clean.tmp", 200);
        var cleanup = host.Get<CleanupViewModel>();

        await cleanup.ScanCleanupCandidatesAsync();
        Assert.Equal(2, cleanup.CleanupCandidates.Count);
        // Candidates are expected to start selected, so toggling keep.tmp leaves only clean.tmp to
        // remove, and the run stores one history entry.
        cleanup.ToggleItemSelection(cleanup.CleanupCandidates.Single(c => c.Path == kept));
        await cleanup.ExecuteCleanupAsync();

        Assert.Equal(1, cleanup.LastSessionSummary!.SuccessfulCount);
        Assert.False(File.Exists(cleaned));
        Assert.True(File.Exists(kept));
        Assert.Single(await host.Get<ICleanupHistoryRepository>().GetCleanupHistoryAsync());
    }

    [Fact]
    public async Task Cleanup_AnExcludedFoldersCacheIsNeitherCleanedNorListedOnceTheExclusionIsAdded()
    {
        using var host = await AppHost.StartAsync();
        string cache = host.Tree.File("local/Google/Chrome/User Data/Default/Cache/Cache_Data/f_0001", 500);
        var cleanup = host.Get<CleanupViewModel>();
        await cleanup.ScanCleanupCandidatesAsync();
        Assert.Single(cleanup.CleanupCandidates);

        // The exclusion is added after the scan, so ExecuteCleanup itself must skip the cache
        // file: it counts one skip, leaves the file, and the refreshed list drops the excluded
        // candidate.
        await host.Get<SettingsViewModel>().AddExclusionAsync(Path.Combine(host.Machine.LocalAppData, "Google"));
        await cleanup.ExecuteCleanupAsync();

        Assert.Equal(1, cleanup.LastSessionSummary!.SkippedCount);
        Assert.True(File.Exists(cache));
        Assert.Empty(cleanup.CleanupCandidates);
    }

    [Fact]
    public async Task Developer_ScansAndMovesAProjectsArtifactsLeavingManifestAndSources()
    {
        using var host = await AppHost.StartAsync();
        string manifest = host.Tree.File("code/api/Api.csproj", 10);
        string source = host.Tree.File("code/api/Program.cs", 10);
        host.Tree.File("code/api/bin/Api.dll", 3000);
        host.Tree.File("code/api/obj/project.assets.json", 1000);
        host.Tree.File("code/web/package.json", 10);
        host.Tree.File("code/web/node_modules/lib/index.js", 500);
        var developer = host.Get<DeveloperViewModel>();
        developer.SearchDirectory = Path.Combine(host.Tree.Root, "code");

        await developer.ScanProjectsAsync();
        // api reclaims 3000 (bin) + 1000 (obj) = 4000, and web reclaims the 500 bytes under
        // node_modules; the manifest and source files add nothing.
        Assert.Equal(new[] { ("api", 4000L), ("web", 500L) }, developer.Projects.Select(p => (p.Name, p.ReclaimableSizeBytes)).OrderBy(p => p.Name));

        await developer.CleanProjectAsync(developer.Projects.Single(p => p.Name == "api"));

        Assert.False(Directory.Exists(Path.Combine(host.Tree.Root, "code", "api", "bin")));
        Assert.True(File.Exists(manifest) && File.Exists(source));
        Assert.Equal("web", Assert.Single(developer.Projects).Name);
        // After api is cleaned only web is still listed, and the two expected ledger entries match
        // api's two artifact folders.
        Assert.Equal(2, (await host.Get<IAuditLedgerService>().GetLedgerAsync()).Count(e => e.EventType == "DeveloperClean"));
    }

    [Fact]
    public async Task Duplicates_ScansChoosesAKeeperAndMovesTheOtherCopies()
    {
        using var host = await AppHost.StartAsync();
        // Both copies are 1,048,586 bytes with identical content.
        string keeper = host.Tree.File("dups/a/photo.raw", Mb + 10, fill: 7);
        string copy = host.Tree.File("dups/b/photo.raw", Mb + 10, fill: 7);
        var duplicates = host.Get<DuplicatesViewModel>();
        duplicates.SearchPath = Path.Combine(host.Tree.Root, "dups");

        await duplicates.ScanDuplicatesAsync();
        var group = Assert.Single(duplicates.DuplicateGroups);
        // The keeper is chosen and every other copy is selected; moving them leaves the keeper in
        // place, and with one copy left the group disappears.
        duplicates.ChooseKeeper(group.Copies.Single(c => c.FullPath == keeper));
        duplicates.SelectOtherCopies(group);
        var summary = await duplicates.MoveSelectedCopiesToRecoveryAsync(group);

        Assert.Equal(1, summary!.MovedCount);
        Assert.True(File.Exists(keeper));
        Assert.False(File.Exists(copy));
        Assert.Empty(duplicates.DuplicateGroups);
    }

    [Fact]
    public async Task Recovery_LoadsRestoresAndDeletesExpiredItems()
    {
        using var host = await AppHost.StartAsync();
        var vault = host.Get<IQuarantineService>();
        string restored = host.Tree.File("docs/report.bin", 100, fill: 4);
        await vault.QuarantineFileAsync(restored, "LargeFiles");
        // The retention setting changes between the two quarantines, so old.bin is stored after
        // the one-day value is saved.
        await host.Get<ISettingsService>().SetSettingAsync(RecoveryVaultPolicy.RetentionDaysSettingKey, 1);
        var expiring = await vault.QuarantineFileAsync(host.Tree.File("docs/old.bin", 100), "LargeFiles");
        var recovery = host.Get<RecoveryViewModel>();

        await recovery.LoadQuarantineAsync();
        Assert.Equal(2, recovery.QuarantinedItems.Count);
        var result = await recovery.RestoreItemAsync(recovery.QuarantinedItems.Single(i => i.OriginalPath == restored));
        Assert.True(result.Succeeded, result.Message);
        // The restored file must hold the original 100 bytes of 4.
        Assert.Equal(Enumerable.Repeat((byte)4, 100), File.ReadAllBytes(restored));

        // Nothing has expired yet, so nothing is deleted. The direct update then sets old.bin's
        // ExpiresAt a minute in the past, so exactly one item qualifies.
        Assert.Equal(0, await recovery.DeleteExpiredItemsAsync());
        await host.Get<IDbContextFactory<StoragePilot.Infrastructure.Data.StoragePilotDbContext>>().CreateDbContext()
            .QuarantineRecords.Where(r => r.Id == expiring.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.ExpiresAt, DateTime.UtcNow.AddMinutes(-1)));
        Assert.Equal(1, await recovery.DeleteExpiredItemsAsync());
    }

    [Fact]
    public async Task Settings_SaveRetentionRefuseAnUnverifiableKeyAndRunMaintenance()
    {
        using var host = await AppHost.StartAsync();
        var settings = host.Get<SettingsViewModel>();
        settings.RecoveryRetentionDays = 30;
        await settings.SaveRecoverySettingsAsync();
        Assert.Equal(30, await host.Get<ISettingsService>().GetSettingAsync(RecoveryVaultPolicy.RetentionDaysSettingKey, 0));

        // The key only looks like a key and can't be verified, so activation must leave the
        // license at Free.
        settings.LicenseKeyInput = "SP2.eyJ2IjoxfQ.AAAA";
        await settings.ActivateLicenseAsync();
        Assert.Equal(LicenseState.Free, host.Get<ILicenseService>().CurrentState);

        string stale = host.Tree.File("temp/stale.tmp", 300);
        // stale.tmp is backdated 30 hours while fresh.tmp is new; running maintenance must remove
        // only the older file.
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddHours(-30));
        string fresh = host.Tree.File("temp/fresh.tmp", 300);
        var maintenance = host.Get<MaintenanceSettingsViewModel>();
        maintenance.AutomaticMaintenanceEnabled = true;
        maintenance.SelectedIntervalHours = 12;
        await maintenance.SaveAsync();
        await maintenance.RunNowAsync();

        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(fresh));
        // Reloading the options confirms that the enabled flag and the 12-hour interval were
        // saved.
        var saved = await host.Get<AutomaticMaintenanceService>().LoadOptionsAsync();
        Assert.True(saved.Enabled);
        Assert.Equal(12, saved.IntervalHours);
    }

    [Fact]
    public async Task Pages_ReportAMissingOrEmptyFolderWithoutFailing()
    {
        using var host = await AppHost.StartAsync();
        string missing = Path.Combine(host.Tree.Root, "missing");
        string empty = host.Tree.Dir("empty");

        var analyzer = host.Get<DriveAnalyzerViewModel>();
        // A missing folder must produce a status message instead of an exception.
        await analyzer.AnalyzePathAsync(missing);
        Assert.StartsWith("Unable to scan", analyzer.StatusMessage);

        var largeFiles = host.Get<LargeFilesViewModel>();
        largeFiles.SearchPath = missing;
        await largeFiles.ScanLargeFilesAsync();
        Assert.Equal("Please specify a valid, existing directory.", largeFiles.StatusMessage);

        var developer = host.Get<DeveloperViewModel>();
        developer.SearchDirectory = empty;
        await developer.ScanProjectsAsync();
        Assert.Equal("No rebuildable developer artifacts were found in this location.", developer.StatusMessage);

        var duplicates = host.Get<DuplicatesViewModel>();
        duplicates.SearchPath = empty;
        await duplicates.ScanDuplicatesAsync();
        // An empty folder yields no groups, and the page must not be left busy.
        Assert.Empty(duplicates.DuplicateGroups);
        Assert.False(duplicates.IsBusy);

        var cleanup = host.Get<CleanupViewModel>();
        // With nothing in the temp tree, the cleanup scan finds no candidates.
        await cleanup.ScanCleanupCandidatesAsync();
        Assert.Empty(cleanup.CleanupCandidates);
    }
}
