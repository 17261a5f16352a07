/*
 * Drives CleanupEngine end to end with the app's seven providers, a real quarantine vault,
 * settings and history repository, all on a test database and a temporary machine scope. Tests
 * check what a scan finds and in what order, how execution quarantines, deletes, skips or fails
 * each item, that age is rechecked at execution time, and that a cache folder is emptied only when
 * a rule accepts it.
 */
using Microsoft.Extensions.Logging.Abstractions;
using StoragePilot.Cleanup;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Infrastructure.Repositories;
using StoragePilot.Infrastructure.Services;
using StoragePilot.Scanner.Insights;

namespace StoragePilot.Tests;

/// <summary>
/// Tests in this collection run one after another, never in parallel with each other.
/// </summary>
[Collection(MachineScopeCollection.Name)]
public sealed class CleanupTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the machine scope and database exist
    /// before the services are built from them.
    /// </summary>
    private readonly MachineScope _machine = new();
    private readonly TestDatabase _db = new();
    private readonly SafetyEngine _safety = new();
    private readonly CleanupHistoryRepository _history;
    private readonly RetentionAwareQuarantineService _vault;
    private readonly CleanupEngine _engine;

    public CleanupTests()
    {
        _history = new CleanupHistoryRepository(_db.Factory);
        var settings = new SettingsService(_db.Factory);
        _vault = new RetentionAwareQuarantineService(new QuarantineService(_db.Factory, _safety), settings, _db.Factory,
            NullLogger<RetentionAwareQuarantineService>.Instance);
        // Rule patterns are rewritten to the scope's local app data and the platform separator, so
        // they match the temporary tree on any OS.
        var policy = new KnownCacheLocationPolicy(StorageKnowledgeBase.Rules,
            pattern => pattern.Replace("%LOCALAPPDATA%", _machine.LocalAppData).Replace('\\', Path.DirectorySeparatorChar));
        // The seven providers App.ConfigureServices registers, in its order.
        ICleanupProvider[] providers =
        [
            new UserTempCleanupProvider(_safety), new WindowsTempCleanupProvider(_safety), new RecycleBinCleanupProvider(),
            new BrowserCacheCleanupProvider(_safety), new WindowsCacheCleanupProvider(_safety), new SystemLogCleanupProvider(_safety),
            new KnownCacheCleanupProvider(_safety, policy)
        ];
        _engine = new CleanupEngine(providers, _safety, _vault, _history);
    }

    public void Dispose()
    {
        _db.Dispose();
        _machine.Dispose();
    }

    private TempTree Tree => _machine.Tree;

    /// <summary>
    /// Backdates the last write time by the given hours and returns the path for inline use.
    /// </summary>
    private string Aged(string path, double hours)
    {
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hours));
        return path;
    }

    [Fact]
    public async Task ScanAll_FindsEachProvidersItemsAndSkipsTheRecycleBinOffWindows()
    {
        Tree.File("temp/session.tmp", 100);
        // Only the aged Windows temp file and the 40-day-old CBS.log are expected; fresh.tmp and
        // current.log are too recent, while the fresh user temp file is still listed.
        Aged(Tree.File("windows/Temp/old.tmp", 200), 72);
        Tree.File("windows/Temp/fresh.tmp", 300);
        Tree.File("local/CrashDumps/app.dmp", 400);
        Tree.File("local/Google/Chrome/User Data/Default/Cache/Cache_Data/f_0001", 500);
        Aged(Tree.File("temp/CBS/CBS.log", 600), 24 * 40);
        Tree.File("temp/CBS/current.log", 700);

        var items = await _engine.ScanAllAsync();

        // Assert.Equal on sequences checks order too, so items must arrive in exactly this order.
        Assert.Equal(
            new[] { ("session.tmp", CleanupCategory.UserTemp), ("old.tmp", CleanupCategory.WindowsTemp), ("Google Chrome Web Cache", CleanupCategory.BrowserCache),
                    ("Crash Dump (app.dmp)", CleanupCategory.WindowsTemp), ("CBS.log", CleanupCategory.SystemLogs) },
            items.Select(i => (i.DisplayName, i.Category)));
        // The Chrome cache shows up as one item whose size is the 500-byte file inside it.
        Assert.Equal(500, items.Single(i => i.Category == CleanupCategory.BrowserCache).SizeBytes);
    }

    [Fact]
    public async Task ExecuteCleanup_MovesRecoverableFilesToTheVaultOrDeletesThemAndSavesTheSession()
    {
        Tree.File("temp/a.tmp", 100);
        Tree.File("temp/b.tmp", 200);
        Tree.File("local/Google/Chrome/User Data/Default/Cache/Cache_Data/f_0001", 500);
        var items = await _engine.ScanAllAsync();
        // The deselected b.tmp must survive the first run untouched.
        items.Single(i => i.DisplayName == "b.tmp").IsSelected = false;

        var withVault = await _engine.ExecuteCleanupAsync(items, useQuarantine: true);

        Assert.Equal(2, withVault.SuccessfulCount);
        // a.tmp goes to the vault as Quarantined and the browser cache is deleted as Success: 100
        // + 500 = 600 bytes.
        Assert.Equal(600, withVault.TotalBytesRecovered);
        Assert.Equal(new[] { CleanupItemStatus.Quarantined, CleanupItemStatus.Success }, withVault.Results.Select(r => r.Status));
        Assert.Equal("a.tmp", Path.GetFileName(Assert.Single(await _vault.GetQuarantinedItemsAsync()).OriginalPath));
        Assert.True(File.Exists(Path.Combine(_machine.UserTemp, "b.tmp")));

        // The rescan finds only b.tmp; removing it without the vault leaves the vault count at
        // one.
        var rest = (await _engine.ScanAllAsync()).ToList();
        var withoutVault = await _engine.ExecuteCleanupAsync(rest, useQuarantine: false);
        Assert.Equal(CleanupItemStatus.Success, Assert.Single(withoutVault.Results).Status);
        Assert.False(File.Exists(Path.Combine(_machine.UserTemp, "b.tmp")));
        Assert.Single(await _vault.GetQuarantinedItemsAsync());

        var history = await _history.GetCleanupHistoryAsync();
        // Each ExecuteCleanupAsync call records one session.
        Assert.Equal(2, history.Count);
        Assert.Contains(history, s => s.SessionId == withVault.SessionId && s.SuccessfulCount == 2 && s.IsIntegrityVerified);
    }

    [Fact]
    public async Task ExecuteCleanup_RefusesProtectedPathsAndLinksAndCountsEachStatus()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string linkTarget = Tree.File("elsewhere/precious.txt", 10);
        string link = Path.Combine(_machine.UserTemp, "link.tmp");
        File.CreateSymbolicLink(link, linkTarget);
        // Every item names the user temp provider and Safe risk; the last is then switched to a
        // provider name none of the seven carry.
        CleanupItem Item(string path) => new() { Path = path, DisplayName = Path.GetFileName(path), Provider = "UserTempProvider", RiskLevel = RiskLevel.Safe };
        var items = new[]
        {
            Item(Path.Combine(home, "Documents", "thesis.docx")),
            Item(Tree.File("repo/.git/config", 10)),
            Item(Tree.File("repo/src/Program.cs", 10)),
            Item(Tree.File("repo/package.json", 10)),
            Item(Path.GetPathRoot(Tree.Root)!),
            Item(link),
            Item(Tree.File("temp/missing-provider.tmp", 10)) ,
        };
        items[^1].Provider = "NoSuchProvider";

        var summary = await _engine.ExecuteCleanupAsync(items, useQuarantine: false);

        // Six skips and one failure account for all seven items, with nothing removed.
        Assert.Equal(6, summary.SkippedCount);
        Assert.Equal(1, summary.FailedCount);
        Assert.Equal(0, summary.SuccessfulCount);
        // Both the link and its target remain, so the link was neither followed nor deleted.
        Assert.True(File.Exists(linkTarget) && File.Exists(link));
        Assert.True(File.Exists(Path.Combine(Tree.Root, "repo", "package.json")));
    }

    [Fact]
    public async Task StaleWindowsTempFileThatBecameRecentAfterTheScanIsLeftAlone()
    {
        string file = Aged(Tree.File("windows/Temp/old.tmp", 200), 72);
        var items = await _engine.ScanAllAsync();
        // Touching the file after the scan makes it recent again; execution rechecks and skips it.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow);

        var summary = await _engine.ExecuteCleanupAsync(items, useQuarantine: false);

        Assert.Equal(CleanupItemStatus.Skipped, Assert.Single(summary.Results).Status);
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task OldLogInATempSubfolderIsCleanedWhileFreshAndTopLevelFilesFollowTheirOwnRules()
    {
        string old = Aged(Tree.File("temp/app/logs/trace.log", 100), 24 * 40);
        string fresh = Tree.File("temp/app/logs/today.log", 200);
        string topLevel = Aged(Tree.File("temp/setup.log", 300), 24 * 40);
        var items = await _engine.ScanAllAsync();
        // today.log is too young to list; the old top-level setup.log is a user temp item and the
        // old nested trace.log a system log.
        Assert.Equal(new[] { (topLevel, CleanupCategory.UserTemp), (old, CleanupCategory.SystemLogs) }, items.Select(i => (i.Path, i.Category)));

        var summary = await _engine.ExecuteCleanupAsync(items.Where(i => i.Category == CleanupCategory.SystemLogs).ToList(), useQuarantine: false);

        Assert.Equal(CleanupItemStatus.Success, Assert.Single(summary.Results).Status);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh) && File.Exists(topLevel));
    }

    [Fact]
    public async Task KnownCacheProvider_EmptiesOnlyAnAcceptedCacheFolder()
    {
        string cache = Tree.Dir("local/npm-cache");
        Tree.File("local/npm-cache/_cacache/index/a", 300);
        Tree.File("local/npm-cache/_cacache/content/b", 700);
        // npm-cache-old shares the prefix but is a different folder and must be left alone.
        string lookalike = Tree.Dir("local/npm-cache-old");
        Tree.File("local/npm-cache-old/keep", 50);
        CleanupItem Item(string path) => new() { Path = path, Provider = "KnownCacheProvider", RiskLevel = RiskLevel.LowRisk, IsRecoverable = false, IsDirectory = true };

        var summary = await _engine.ExecuteCleanupAsync([Item(cache), Item(lookalike)]);

        // 300 + 700 bytes come from the accepted cache; the lookalike adds nothing.
        Assert.Equal(1000, summary.TotalBytesRecovered);
        Assert.Equal(new[] { CleanupItemStatus.Success, CleanupItemStatus.Skipped }, summary.Results.Select(r => r.Status));
        // The cache folder itself stays and only its contents go.
        Assert.True(Directory.Exists(cache));
        Assert.Empty(Directory.EnumerateFileSystemEntries(cache));
        Assert.True(File.Exists(Path.Combine(lookalike, "keep")));
    }
}
