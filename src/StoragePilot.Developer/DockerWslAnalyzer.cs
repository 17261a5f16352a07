using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.Developer;

/// <summary>
/// Docker Desktop's WSL disk images. They hold images, containers and volumes, so nothing here is moved:
/// the size is reported for review with how to shrink it. Off Windows there is no Docker Desktop disk.
/// </summary>
public sealed class DockerWslAnalyzer : ProjectArtifactAnalyzer
{
    public override string EcosystemName => "Docker Desktop (WSL)";

    /// <summary>
    /// There are no manifest layouts, because AnalyzeProjectsAsync below replaces the tree walk
    /// entirely.
    /// </summary>
    protected override IReadOnlyList<(string ManifestPattern, string[] ArtifactFolders)> Layouts { get; } = [];

    protected override CleanupCategory ArtifactCategory => CleanupCategory.DockerData;

    protected override string Recommendation =>
        "Remove unused images and volumes (docker system prune), then compact the disk from Docker Desktop's Troubleshoot page.";

    public override Task<IReadOnlyList<DeveloperProject>> AnalyzeProjectsAsync(
        string searchRoot,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // searchRoot is ignored. Only the fixed Docker folder under local app data is examined.
        var wsl = Path.Combine(WindowsKnownFolders.GetLocalAppDataPath(), "Docker", "wsl");
        // Only the two disk files that exist are counted. Off Windows, or with neither file
        // present, no project is returned.
        var disks = OperatingSystem.IsWindows()
            ? new[] { Path.Combine(wsl, "disk", "docker_data.vhdx"), Path.Combine(wsl, "data", "ext4.vhdx") }.Where(File.Exists).ToList()
            : [];
        IReadOnlyList<DeveloperProject> projects = disks.Count == 0
            ? []
            : [new DeveloperProject
            {
                Name = "Docker Desktop",
                RootPath = wsl,
                ProjectType = EcosystemName,
                ReclaimableSizeBytes = disks.Sum(disk => new FileInfo(disk).Length),
                RiskLevel = RiskLevel.Review,
                Recommendation = Recommendation,
                LastModified = disks.Max(File.GetLastWriteTimeUtc)
            }];
        return Task.FromResult(projects);
    }
}
