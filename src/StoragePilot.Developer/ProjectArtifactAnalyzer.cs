/*
 * Base for the ecosystem analyzers: AnalyzeProjectsAsync walks the tree below the search root on a
 * worker thread, asks FindProject about every visited folder and returns the projects largest
 * first. A project lists only output folders that exist beside a matching manifest and are not
 * links. GetReclaimableItemsAsync later turns those stored paths into cleanup items. Subclasses
 * supply only the name, the Layouts table, the recommendation and optionally the category.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Developer;

/// <summary>
/// Walks a folder tree for projects of one ecosystem: a folder holding one of its manifests is a
/// project, and only the rebuildable output folders found beside that manifest are reported. The
/// manifest, the sources and everything else stay out of the list. Links are never followed, and the
/// walk does not enter output folders or .git.
/// </summary>
public abstract class ProjectArtifactAnalyzer : IDeveloperAnalyzer
{
    /// <summary>
    /// The root is depth 0; folders down to depth 12 are checked for a manifest, but those at depth
    /// 12 are not entered.
    /// </summary>
    private const int MaxDepth = 12;

    private static readonly EnumerationOptions SingleLevel = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    private static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    public abstract string EcosystemName { get; }

    /// <summary>Manifest file patterns, each with the output folders it makes.</summary>
    protected abstract IReadOnlyList<(string ManifestPattern, string[] ArtifactFolders)> Layouts { get; }

    protected virtual CleanupCategory ArtifactCategory => CleanupCategory.BuildArtifacts;

    protected abstract string Recommendation { get; }

    public virtual Task<IReadOnlyList<DeveloperProject>> AnalyzeProjectsAsync(
        string searchRoot,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        return Task.Run<IReadOnlyList<DeveloperProject>>(() =>
        {
            var projects = new List<DeveloperProject>();
            // Every output folder name of every layout plus .git, compared without case: a folder
            // with such a name is never entered, whether or not a manifest sits beside it.
            var skip = new HashSet<string>(Layouts.SelectMany(layout => layout.ArtifactFolders), StringComparer.OrdinalIgnoreCase) { ".git" };
            var pending = new Stack<(string Path, int Depth)>();
            if (Directory.Exists(searchRoot))
            {
                pending.Push((Path.GetFullPath(searchRoot), 0));
            }

            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var (folder, depth) = pending.Pop();
                progress?.Report(new ScanProgress { CurrentPath = folder });

                if (FindProject(folder) is { } project)
                {
                    projects.Add(project);
                }

                if (depth < MaxDepth)
                {
                    foreach (var child in Directory.EnumerateDirectories(folder, "*", SingleLevel))
                    {
                        if (!skip.Contains(Path.GetFileName(child)))
                        {
                            pending.Push((child, depth + 1));
                        }
                    }
                }
            }

            // The stack gives a depth-first, unordered visit, so ordering by size here sets the
            // largest-first order callers see.
            return projects.OrderByDescending(project => project.ReclaimableSizeBytes).ToList();
        }, ct);
    }

    public Task<IReadOnlyList<CleanupItem>> GetReclaimableItemsAsync(DeveloperProject project, CancellationToken ct = default)
    {
        // Folders removed since the scan are dropped, and each remaining one is measured again
        // now.
        IReadOnlyList<CleanupItem> items = project.TargetArtifactPaths
            .Where(Directory.Exists)
            .Select(path => new CleanupItem
            {
                Path = path,
                DisplayName = $"{project.Name}{Path.DirectorySeparatorChar}{Path.GetFileName(path)}",
                Category = ArtifactCategory,
                RiskLevel = project.RiskLevel,
                Reason = Recommendation,
                Provider = EcosystemName,
                SizeBytes = MeasureFolder(path),
                IsDirectory = true
            })
            .ToList();
        return Task.FromResult(items);
    }

    private DeveloperProject? FindProject(string folder)
    {
        FileInfo? manifest = null;
        var artifacts = new List<string>();
        foreach (var (pattern, artifactFolders) in Layouts)
        {
            // Only the first file matching the pattern counts, and only this folder is searched.
            var found = new DirectoryInfo(folder).EnumerateFiles(pattern, SingleLevel).FirstOrDefault();
            if (found is null)
            {
                continue;
            }

            // The first matching layout supplies the manifest, whose write time becomes the
            // project's LastModified.
            manifest ??= found;
            // Layouts sharing folder names, such as the two Gradle scripts, would add build twice;
            // the Contains check against the growing list keeps one copy.
            artifacts.AddRange(artifactFolders
                .Select(name => Path.Combine(folder, name))
                .Where(path => Directory.Exists(path) && !artifacts.Contains(path)
                               && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0));
        }

        // A manifest with no existing output folder beside it yields no project.
        if (manifest is null || artifacts.Count == 0)
        {
            return null;
        }

        return new DeveloperProject
        {
            Name = Path.GetFileName(folder),
            RootPath = folder,
            ProjectType = EcosystemName,
            ReclaimableSizeBytes = artifacts.Sum(MeasureFolder),
            Recommendation = Recommendation,
            TargetArtifactPaths = artifacts,
            LastModified = manifest.LastWriteTimeUtc
        };
    }

    /// <summary>
    /// Sums file lengths through the whole tree, skipping link folders and inaccessible entries.
    /// </summary>
    private static long MeasureFolder(string path) =>
        new DirectoryInfo(path).EnumerateFiles("*", Recursive).Sum(file => file.Length);
}
