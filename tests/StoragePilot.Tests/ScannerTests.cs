/*
 * Exercises the scanning layer against real folders that each test builds under the temp path. It
 * covers drive listing, directory sizing and drill-down, streaming of large files, content-based
 * duplicate grouping with re-verification, cache-location insights, and the policy that decides
 * which folders may be cleaned. Every scanner shares one static traversal service. The insights
 * service and the policy get a path expander that maps the rules' environment-variable patterns
 * into the test's own tree, so only folders inside that tree are measured.
 */
using StoragePilot.Core.Models;
using StoragePilot.FileSystem;
using StoragePilot.Scanner;
using StoragePilot.Scanner.Insights;

namespace StoragePilot.Tests;

public class ScannerTests
{
    /// <summary>
    /// 1,048,576 bytes, declared long so products such as 60 * Mb are computed in 64-bit
    /// arithmetic.
    /// </summary>
    private const long Mb = 1024 * 1024;
    private static readonly FileSystemTraversalService Traversal = new();

    [Fact]
    public async Task DriveScanner_ListsTheMachinesDrives()
    {
        var drives = await new DriveScanner().GetDrivesAsync();

        // Needs only one ready drive with a nonzero size and a media type, so the result depends
        // on the machine running the tests.
        Assert.Contains(drives, d => d.IsReady && d.TotalSizeBytes > 0 && !string.IsNullOrEmpty(d.MediaType));
    }

    [Fact]
    public async Task DirectoryScanner_SizesChildrenAndDrillsIntoOne()
    {
        using var tree = new TempTree();
        tree.File("big/a.bin", 3000);
        tree.File("big/inner/b.bin", 2000);
        tree.File("small/c.bin", 100);
        tree.File("root.txt", 10);
        var scanner = new DirectoryScanner(Traversal);

        var summary = await scanner.ScanFolderSummaryAsync(tree.Root);

        // 5110 counts every file under the root: 3000 + 2000 in big, 100 in small, and the 10-byte
        // root.txt.
        Assert.Equal(5110, summary.TotalSizeBytes);
        Assert.Equal(new[] { "big", "small" }, summary.Subdirectories.Select(d => d.Name));
        // big's total includes its nested inner folder: 3000 + 2000.
        Assert.Equal(5000, summary.Subdirectories[0].TotalSizeBytes);
        Assert.Equal("root.txt", Assert.Single(summary.Files).Name);

        // Drilling in rescans from big's full path; FileCount 2 shows the count includes b.bin
        // inside inner as well as a.bin.
        var big = await scanner.ScanDirectoryAsync(summary.Subdirectories[0].FullPath);
        Assert.Equal(5000, big.TotalSizeBytes);
        Assert.Equal(2, big.FileCount);
        Assert.Equal(2000, Assert.Single(big.Subdirectories).TotalSizeBytes);
    }

    [Fact]
    public async Task LargeFileScanner_StreamsFilesOverThresholdWithCategory()
    {
        using var tree = new TempTree();
        tree.File("movies/trip.mp4", 5000);
        tree.File("backup.zip", 4000);
        tree.File("notes.txt", 10);

        var found = new List<LargeFileItem>();
        // With a 1000-byte threshold the 5000- and 4000-byte files qualify and the 10-byte
        // notes.txt does not; the expected categories pair .zip with Archives and .mp4 with
        // Videos.
        await foreach (var item in new LargeFileScanner(Traversal).FindLargeFilesAsync(tree.Root, 1000))
        {
            found.Add(item);
        }

        Assert.Equal(new[] { "Archives", "Videos" }, found.Select(f => f.Category).OrderBy(c => c));
        Assert.Equal(5000, found.Single(f => f.FileName == "trip.mp4").SizeBytes);
    }

    [Fact]
    public async Task DuplicateDetector_GroupsIdenticalFilesAndRefusesOneChangedSinceTheScan()
    {
        using var tree = new TempTree();
        // same-size.bin matches the pair's size but not its bytes, and smaller.bin matches their
        // bytes but not their size, so only the two fill-7 files of 8192 bytes may form a group.
        string first = tree.File("a/one.bin", 8192, fill: 7);
        string second = tree.File("b/two.bin", 8192, fill: 7);
        tree.File("c/same-size.bin", 8192, fill: 9);
        tree.File("c/smaller.bin", 4096, fill: 7);
        var detector = new DuplicateDetector(Traversal);

        var groups = await detector.FindDuplicatesAsync(tree.Root, minSizeBytes: 1);

        var group = Assert.Single(groups);
        Assert.Equal(new[] { first, second }, group.Files.Select(f => f.FullPath).OrderBy(p => p));
        // Wasted bytes are the redundant copies: 2 × 8192 minus the one 8192-byte copy kept.
        Assert.Equal(8192, group.TotalWastedBytes);
        Assert.True(await detector.VerifyFilesStillMatchAsync([first, second], 8192, group.Hash));

        // Rewriting two.bin with other bytes at the same size makes the stored hash stale, so
        // verification must fail even though the size still matches.
        tree.File("b/two.bin", 8192, fill: 8);
        Assert.False(await detector.VerifyFilesStillMatchAsync([first, second], 8192, group.Hash));
    }

    /// <summary>
    /// Builds the insights service with no apps provider and an expander that points %LOCALAPPDATA%
    /// and %TEMP% at folders in the tree and turns the rules' backslashes into the platform
    /// separator.
    /// </summary>
    private static StorageInsightsService InsightsFor(TempTree tree) => new(
        Traversal,
        appsProvider: null,
        StorageKnowledgeBase.Rules,
        pattern => pattern
            .Replace("%LOCALAPPDATA%", Path.Combine(tree.Root, "local"))
            .Replace("%TEMP%", Path.Combine(tree.Root, "temp"))
            .Replace('\\', Path.DirectorySeparatorChar),
        new AppDataLocations([], []));

    [Fact]
    public async Task StorageInsights_MeasuresKnownCacheLocationsOnceEach()
    {
        using var tree = new TempTree();
        tree.Sparse("local/npm-cache/_cacache/blob", 60 * Mb);
        tree.Sparse("temp/NuGetScratch/pkg.nupkg", 40 * Mb);
        tree.Sparse("temp/setup.log", 30 * Mb);

        // Installed apps are left out, matching the null apps provider.
        var report = await InsightsFor(tree).AnalyzeAsync(new StorageInsightOptions { IncludeInstalledApps = false });

        var npm = Assert.Single(report.Insights, i => i.Rule.Id == "dev-npm");
        Assert.Equal(60 * Mb, npm.SizeBytes);
        Assert.True(npm.CanClean);
        // NuGetScratch sits inside %TEMP%: its bytes are reported once, under the temp rule only.
        Assert.Equal(130 * Mb, report.Insights.Sum(i => i.SizeBytes));
        // Together with the 130 MB total, 60 for npm plus 40 + 30 under temp, no insight may list
        // the nested NuGetScratch folder as a path of its own.
        Assert.DoesNotContain(report.Insights, i => i.Paths.Any(p => p.EndsWith("NuGetScratch")));
    }

    [Fact]
    public void KnownCacheLocationPolicy_AcceptsOnlyTheRulesOwnFolder()
    {
        using var tree = new TempTree();
        string npm = tree.Dir("local/npm-cache");
        string offByOne = tree.Dir("local/npm-cachf");
        // This expander maps only %LOCALAPPDATA%, which is all the npm rule needs.
        var policy = new KnownCacheLocationPolicy(StorageKnowledgeBase.Rules,
            pattern => pattern.Replace("%LOCALAPPDATA%", Path.Combine(tree.Root, "local")).Replace('\\', Path.DirectorySeparatorChar));

        Assert.True(policy.IsCleanableLocation(npm));
        // A sibling whose name differs by one character is refused, so matching is on the whole
        // folder name, not a prefix.
        Assert.False(policy.IsCleanableLocation(offByOne));
        // The parent of the rule's folder is refused as well.
        Assert.False(policy.IsCleanableLocation(Path.Combine(tree.Root, "local")));
    }
}
