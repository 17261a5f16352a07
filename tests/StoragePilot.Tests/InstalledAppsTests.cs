using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.FileSystem;
using StoragePilot.Scanner.Insights;
using StoragePilot.Windows;

namespace StoragePilot.Tests;

public class InstalledAppsTests
{
    private const long Mb = 1024 * 1024;

    /// <summary>
    /// Returns a fixed app list, so the test does not depend on what the machine has installed.
    /// </summary>
    private sealed class HandedInApps(params InstalledApp[] apps) : IInstalledAppsProvider
    {
        public Task<IReadOnlyList<InstalledApp>> GetInstalledAppsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<InstalledApp>>(apps);
    }

    /// <summary>
    /// %LOCALAPPDATA% maps to tree/local and backslashes become the platform separator. App data is
    /// looked for under roaming and local, installs under programs.
    /// </summary>
    private static StorageInsightsService Insights(TempTree tree, IInstalledAppsProvider apps) => new(
        new FileSystemTraversalService(), apps, StorageKnowledgeBase.Rules,
        pattern => pattern.Replace("%LOCALAPPDATA%", Path.Combine(tree.Root, "local")).Replace('\\', Path.DirectorySeparatorChar),
        new AppDataLocations([Path.Combine(tree.Root, "roaming"), Path.Combine(tree.Root, "local")], [Path.Combine(tree.Root, "programs")]));

    [Fact]
    public async Task AppsAreReportedWithTheirMeasuredProgramAndMatchedDataFolders()
    {
        using var tree = new TempTree();
        // Sparse files give MB-sized lengths without writing that many bytes.
        tree.Sparse("programs/Microsoft VS Code/Code.exe", 200 * Mb);
        tree.Sparse("roaming/Code/User/workspaceStorage/db", 50 * Mb);
        tree.Sparse("local/Spotify/Users/cache.bin", 120 * Mb);
        // 300 MB under local that no app matches must not be attributed to any app.
        tree.Sparse("local/Unrelated/data.bin", 300 * Mb);
        var vsCode = new InstalledApp { Name = "Microsoft Visual Studio Code (User)", Publisher = "Microsoft Corporation", InstallLocation = Path.Combine(tree.Root, "programs", "Microsoft VS Code") };
        var spotify = new InstalledApp { Name = "Spotify", Publisher = "Spotify AB", InstallLocation = Path.Combine(tree.Root, "programs"), EstimatedSizeBytes = 10 * Mb };
        // Handed in as tiny, Spotify, VS Code. Tiny Tool (1 MB, no install folder) is left out; VS
        // Code (200 + 50 MB) is listed before Spotify (10 + 120 MB).
        var tiny = new InstalledApp { Name = "Tiny Tool", EstimatedSizeBytes = 1 * Mb };

        var report = await Insights(tree, new HandedInApps(tiny, spotify, vsCode)).AnalyzeAsync();

        Assert.Equal(new[] { "Microsoft Visual Studio Code (User)", "Spotify" }, report.Apps.Select(a => a.Name));
        var code = report.Apps[0];
        Assert.Equal(200 * Mb, code.InstallBytes);
        Assert.False(code.InstallSizeIsEstimate);
        // Only roaming/Code is reported as VS Code's data folder, not the folders below it.
        Assert.Equal(Path.Combine(tree.Root, "roaming", "Code"), Assert.Single(code.DataFolders).Path);
        var music = report.Apps[1];
        // A shared root such as Program Files is never measured as one app's folder.
        Assert.Equal(10 * Mb, music.InstallBytes);
        Assert.True(music.InstallSizeIsEstimate);
        Assert.Equal(120 * Mb, music.DataBytes);
    }

    [Fact]
    public async Task OffWindowsThereAreNoInstalledAppsAndUninstallIsNotSupported()
    {
        using var tree = new TempTree();
        tree.Sparse("local/npm-cache/blob", 60 * Mb);

        // The real provider. On a non-Windows host it returns no apps, while the cache rules still
        // report dev-npm.
        var report = await Insights(tree, new InstalledAppsProvider()).AnalyzeAsync();
        var outcome = await new AppUninstaller().UninstallAsync(new InstalledApp { Name = "Any", UninstallCommand = "uninstall.exe" });

        Assert.Empty(report.Apps);
        Assert.Contains(report.Insights, i => i.Rule.Id == "dev-npm");
        Assert.Equal(AppUninstallStatus.NotSupported, outcome.Status);
    }
}
