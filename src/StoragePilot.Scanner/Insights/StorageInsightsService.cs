/*
 * Measures how much disk space sits in known storage locations and in installed apps' install and
 * data folders, and builds a report from the results. ResolveRules turns each rule's path patterns
 * into existing paths, and PlanApps picks each app's install and data folders. All those paths go
 * into one case-insensitive set, and each is measured once in a bounded parallel loop. Rule paths
 * that sit inside other rule paths are then netted out, so shared bytes are counted once. Results
 * are filtered by size thresholds and sorted. A ProgressTracker, shared by the parallel workers,
 * reports the phases and throttled per-location progress.
 */
using System.Diagnostics;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Scanner.Insights;

public sealed class StorageInsightsService : IStorageInsightsService
{
    /// <summary>
    /// App data folders below 1 MiB (1,048,576 bytes) are left out of an app's footprint.
    /// </summary>
    private const long MinDataFolderBytes = 1 * 1024 * 1024;

    private readonly IFileSystemTraversalService _traversal;
    private readonly IInstalledAppsProvider? _appsProvider;
    private readonly IReadOnlyList<StorageInsightRule> _rules;
    private readonly Func<string, string> _expand;
    private readonly AppDataLocations _appDataLocations;

    /// <summary>
    /// Binds the built-in rule set, environment-variable expansion and the current user's app data
    /// locations; the other constructor lets all of these be supplied instead.
    /// </summary>
    public StorageInsightsService(
        IFileSystemTraversalService traversal,
        IInstalledAppsProvider? appsProvider)
        : this(traversal, appsProvider, StorageKnowledgeBase.Rules, Environment.ExpandEnvironmentVariables,
            AppDataLocations.ForCurrentUser())
    {
    }

    public StorageInsightsService(
        IFileSystemTraversalService traversal,
        IInstalledAppsProvider? appsProvider,
        IReadOnlyList<StorageInsightRule> rules,
        Func<string, string> expand,
        AppDataLocations appDataLocations)
    {
        _traversal = traversal;
        _appsProvider = appsProvider;
        _rules = rules;
        _expand = expand;
        _appDataLocations = appDataLocations;
    }

    public async Task<StorageInsightReport> AnalyzeAsync(
        StorageInsightOptions? options = null,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        options ??= new StorageInsightOptions();

        var stopwatch = Stopwatch.StartNew();
        var tracker = new ProgressTracker(progress);

        tracker.Phase("Finding known storage locations...");

        // PHASE A — resolve every rule and app data location so that everything
        // can be measured in one deduplicated pool.
        var resolved = await Task.Run(() => ResolveRules(ct), ct).ConfigureAwait(false);

        // With the option off or no provider, both stay empty and the app footprint loop below
        // produces nothing.
        IReadOnlyList<InstalledApp> apps = Array.Empty<InstalledApp>();
        var appPlans = new List<AppPlan>();
        if (options.IncludeInstalledApps && _appsProvider is not null)
        {
            tracker.Phase("Reading installed apps...");
            apps = await _appsProvider.GetInstalledAppsAsync(ct).ConfigureAwait(false);
            appPlans = await Task.Run(() => PlanApps(apps), ct).ConfigureAwait(false);
        }

        // TryAdd keeps the first entry for a path, so a location shared by a rule and an app is
        // measured once and both read the same figure; app paths are always measured as
        // directories.
        var unique = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, paths) in resolved)
        {
            foreach (var path in paths)
            {
                unique.TryAdd(path.Path, path.IsFile);
            }
        }

        foreach (var plan in appPlans)
        {
            if (plan.InstallPath is not null)
            {
                unique.TryAdd(plan.InstallPath, false);
            }

            foreach (var dataPath in plan.DataPaths)
            {
                unique.TryAdd(dataPath, false);
            }
        }

        // The progress total is the number of distinct locations, not the number of rules or apps.
        tracker.Start(unique.Count);

        // PHASE B — single shared pool measures everything together. Low
        // concurrency: the user's machine keeps working, nothing is hammered.
        var sizes = new System.Collections.Concurrent.ConcurrentDictionary<string, (long Bytes, long Files)>(
            StringComparer.OrdinalIgnoreCase);
        // These options go to each directory traversal: two workers inside each measurement, and
        // reparse points are not followed.
        var measureOptions = new FileSystemTraversalOptions { MaxConcurrency = 2, SkipReparsePoints = true };
        // Ordering by a bool puts true first, so paths shorter than 40 characters are scheduled
        // before longer ones; parallelism is clamped to 1–4, so a requested 0 becomes 1 and 10
        // becomes 4.
        await Parallel.ForEachAsync(unique.OrderByDescending(t => t.Key.Length < 40),
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Clamp(options.MaxParallelMeasurements, 1, 4),
                CancellationToken = ct
            },
            async (target, token) =>
            {
                // Each worker writes its own key, so the concurrent dictionary holds one result
                // per distinct location once the loop finishes.
                sizes[target.Key] = await MeasureAsync(target.Key, target.Value, measureOptions, token).ConfigureAwait(false);
                tracker.Completed(target.Key);
            }).ConfigureAwait(false);

        // PHASE C — attribute shared space exactly once. A rule's location may
        // sit inside another rule's location (for example Android\sdk inside
        // Android); the outer value then has the inner one subtracted before
        // anything is reported.
        var exclusiveSizes = ExcludeNestedRuleLocations(resolved.SelectMany(r => r.Paths).Select(p => p.Path).ToList(), sizes);

        // Rules are turned into insights using the exclusive sizes, but app footprints below use
        // the raw sizes.
        var insights = new List<StorageInsight>();
        foreach (var (rule, paths) in resolved)
        {
            long size = 0;
            long files = 0;
            var contributingPaths = new List<string>();
            foreach (var path in paths)
            {
                // Paths with no measurement or no exclusive bytes are left out, so Paths lists
                // only locations that add to the reported size.
                if (!exclusiveSizes.TryGetValue(path.Path, out var measured) || measured.Bytes <= 0)
                {
                    continue;
                }

                size += measured.Bytes;
                files += measured.Files;
                contributingPaths.Add(path.Path);
            }

            // A rule whose exclusive total is below its MinReportBytes threshold produces no
            // insight.
            if (size < rule.MinReportBytes)
            {
                continue;
            }

            insights.Add(new StorageInsight
            {
                Rule = rule,
                Paths = contributingPaths.OrderByDescending(p => exclusiveSizes[p].Bytes).ToList(),
                SizeBytes = size,
                FileCount = files
            });
        }

        var results = new List<AppStorageFootprint>();
        foreach (var plan in appPlans)
        {
            // Uses the measured install folder size when it is positive; otherwise it falls back
            // to the app's own estimate, which also covers apps whose install folder was not
            // planned.
            var installBytes = plan.InstallPath is not null && sizes.TryGetValue(plan.InstallPath, out var installed) && installed.Bytes > 0
                ? installed.Bytes
                : plan.App.EstimatedSizeBytes;
            // The size counts as an estimate when there is no install path, and also when the
            // measured value happens to equal the estimate.
            var installIsEstimate = plan.InstallPath is null || installBytes == plan.App.EstimatedSizeBytes;

            // A data path with no measurement gets 0 bytes, which falls below the 1 MiB threshold
            // and is dropped.
            var dataFolders = plan.DataPaths
                .Select(path => new AppDataFolder
                {
                    Path = path,
                    SizeBytes = sizes.TryGetValue(path, out var measured) ? measured.Bytes : 0
                })
                .Where(folder => folder.SizeBytes >= MinDataFolderBytes)
                .OrderByDescending(folder => folder.SizeBytes)
                .ToList();

            var footprint = new AppStorageFootprint
            {
                App = plan.App,
                InstallBytes = installBytes,
                InstallSizeIsEstimate = installIsEstimate && installBytes > 0,
                DataFolders = dataFolders
            };

            // Apps whose TotalBytes stays below MinAppBytes are left out of the report.
            if (footprint.TotalBytes >= options.MinAppBytes)
            {
                results.Add(footprint);
            }
        }

        stopwatch.Stop();
        tracker.Done();

        // Insights are ordered by Risk ascending and then by size descending; apps are ordered by
        // total size descending.
        return new StorageInsightReport
        {
            Insights = insights
                .OrderBy(i => i.Risk)
                .ThenByDescending(i => i.SizeBytes)
                .ToList(),
            Apps = results.OrderByDescending(f => f.TotalBytes).ToList(),
            Elapsed = stopwatch.Elapsed
        };
    }

    /// <summary>
    /// A broad rule (Android) and a more specific rule (Android\sdk) can report
    /// the same gigabytes twice. Each location keeps only the bytes that are not
    /// already attributed to a more specific location, so deleting the reported
    /// locations recovers each byte exactly once.
    /// </summary>
    private static Dictionary<string, (long Bytes, long Files)> ExcludeNestedRuleLocations(
        IReadOnlyList<string> rulePaths,
        IReadOnlyDictionary<string, (long Bytes, long Files)> sizes)
    {
        // Only rule paths are passed in, so app folders never reduce a rule's figure.
        var exclusive = new Dictionary<string, (long Bytes, long Files)>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in rulePaths)
        {
            // A path with no measurement gets no entry, and the caller treats a missing entry as
            // contributing nothing.
            if (!sizes.TryGetValue(path, out var own))
            {
                continue;
            }

            // Collects every other rule path that lies inside this one.
            var nested = rulePaths
                .Where(other => !string.Equals(other, path, StringComparison.OrdinalIgnoreCase)
                                && IsSameOrChild(other, path))
                .ToList();

            // Subtracts only the outermost nested paths. For example, with Android at 10 GB,
            // Android\sdk at 6 GB and Android\sdk\platforms at 2 GB, Android loses only sdk and
            // keeps 4 GB, sdk loses platforms and keeps 4 GB, and platforms keeps 2 GB, for 10 GB
            // in total.
            foreach (var inner in nested.Where(inner =>
                         !nested.Any(outer => !string.Equals(outer, inner, StringComparison.OrdinalIgnoreCase)
                                              && IsSameOrChild(inner, outer))))
            {
                if (sizes.TryGetValue(inner, out var innerSize))
                {
                    own = (own.Bytes - innerSize.Bytes, own.Files - innerSize.Files);
                }
            }

            // Clamped so that a subtraction larger than the outer measurement never yields a
            // negative size or count.
            exclusive[path] = (Math.Max(0, own.Bytes), Math.Max(0, own.Files));
        }

        return exclusive;
    }

    private async Task<(long Bytes, long Files)> MeasureAsync(
        string path,
        bool isFile,
        FileSystemTraversalOptions options,
        CancellationToken ct)
    {
        // A file is sized with FileInfo, and a missing file counts as zero. A directory goes to
        // the traversal service. Cancellation is rethrown so the parallel loop stops, and any
        // other failure counts as an empty location.
        try
        {
            if (isFile)
            {
                return await Task.Run(() =>
                {
                    var file = new FileInfo(path);
                    return file.Exists ? (file.Length, 1L) : (0L, 0L);
                }, ct).ConfigureAwait(false);
            }

            var measurement = await _traversal
                .MeasureDirectoryAsync(path, options, ct: ct)
                .ConfigureAwait(false);
            return (measurement.TotalBytes, measurement.FileCount);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return (0L, 0L);
        }
    }

    private readonly record struct ResolvedPath(string Path, bool IsFile);

    /// <summary>
    /// The claimed list depends on rule order: a path equal to or inside an earlier claim is
    /// skipped. A path that contains an earlier claim is still accepted, and that overlap is netted
    /// out in phase C.
    /// </summary>
    private List<(StorageInsightRule Rule, List<ResolvedPath> Paths)> ResolveRules(CancellationToken ct)
    {
        var claimed = new List<string>();
        var resolved = new List<(StorageInsightRule, List<ResolvedPath>)>();

        foreach (var rule in _rules)
        {
            ct.ThrowIfCancellationRequested();

            var found = new List<ResolvedPath>();
            foreach (var pattern in rule.PathPatterns)
            {
                // Variables are expanded first, and TargetsFiles decides whether the last segment
                // matches files or directories.
                foreach (var path in ExpandPattern(_expand(pattern), rule.TargetsFiles))
                {
                    // A location already claimed by another rule must
                    // not be reported twice.
                    if (claimed.Any(existing => IsSameOrChild(path, existing)))
                    {
                        continue;
                    }

                    claimed.Add(path);
                    found.Add(new ResolvedPath(path, rule.TargetsFiles));
                }
            }

            // Rules that resolve to no paths are left out entirely.
            if (found.Count > 0)
            {
                resolved.Add((rule, found));
            }
        }

        return resolved;
    }

    /// <summary>
    /// Expands a pattern one path segment at a time. A wildcard in an
    /// intermediate segment (for example %APPDATA%\Mozilla\Firefox\Profiles\*.default*)
    /// fans out to every matching directory instead of collapsing to a single
    /// arbitrary one. Reparse points (junctions, symbolic links) are never followed.
    /// </summary>
    internal static IEnumerable<string> ExpandPattern(string? expanded, bool targetsFile)
    {
        // A '%' still present after expansion yields no paths for the pattern.
        if (string.IsNullOrWhiteSpace(expanded) || expanded.Contains('%'))
        {
            yield break;
        }

        string full;
        try
        {
            // A path that GetFullPath rejects yields no results rather than an exception.
            full = Path.GetFullPath(expanded);
        }
        catch
        {
            yield break;
        }

        // For example, C:\Users\x\AppData has root C:\ and the segments Users, x and AppData,
        // which are walked one level at a time.
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var segments = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);

        var current = new List<string> { root };
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            var isLast = i == segments.Length - 1;
            var next = new List<string>();

            foreach (var parent in current)
            {
                // Only '*' makes a segment a wildcard. Literal segments are joined without
                // checking that they exist; existence is checked once at the end.
                if (segment.Contains('*'))
                {
                    try
                    {
                        // Files are enumerated only for the last segment of a file-targeting rule;
                        // every other wildcard segment matches directories.
                        IEnumerable<string> matches = isLast && targetsFile
                            ? Directory.EnumerateFiles(parent, segment)
                            : Directory.EnumerateDirectories(parent, segment);

                        // Reparse points are never followed or reported.
                        next.AddRange(matches.Where(match => !IsReparsePoint(match)));
                    }
                    catch
                    {
                        // A single unreadable branch must not kill the whole rule
                    }
                }
                else
                {
                    next.Add(Path.Combine(parent, segment));
                }
            }

            current = next;
            // Once a level has no candidates, no later segment can match, so expansion stops.
            if (current.Count == 0)
            {
                yield break;
            }
        }

        foreach (var path in current)
        {
            var exists = targetsFile ? File.Exists(path) : Directory.Exists(path);
            if (exists && !IsReparsePoint(path))
            {
                // The trailing separator is trimmed so that the path compares consistently in
                // IsSameOrChild and as a dictionary key.
                yield return Path.TrimEndingDirectorySeparator(path);
            }
        }
    }

    private sealed record AppPlan(InstalledApp App, string? InstallPath, List<string> DataPaths);

    private List<AppPlan> PlanApps(IReadOnlyList<InstalledApp> apps)
    {
        var plans = new List<AppPlan>();
        var seenInstalls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var app in apps)
        {
            string? install = null;
            // An install folder is kept only if it passes IsSpecificInstallFolder and its
            // normalized path has not been seen; a later app with the same folder gets no install
            // path, so that folder's size is counted once.
            if (!string.IsNullOrWhiteSpace(app.InstallLocation)
                && _appDataLocations.IsSpecificInstallFolder(app.InstallLocation)
                && seenInstalls.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(app.InstallLocation))))
            {
                install = Path.TrimEndingDirectorySeparator(Path.GetFullPath(app.InstallLocation));
            }

            plans.Add(new AppPlan(app, install, new List<string>()));
        }

        // Apps that declare a data folder use it only if it exists, and they are kept out of the
        // matcher.
        foreach (var plan in plans.Where(p => !string.IsNullOrWhiteSpace(p.App.KnownDataFolder)))
        {
            if (Directory.Exists(plan.App.KnownDataFolder!))
            {
                plan.DataPaths.Add(plan.App.KnownDataFolder!);
            }
        }

        // The remaining apps are matched against candidate folders from the app data locations.
        var withoutKnownData = plans.Where(p => string.IsNullOrWhiteSpace(p.App.KnownDataFolder)).ToList();
        var matched = AppDataMatcher.Match(
            withoutKnownData.Select(p => p.App).ToList(),
            _appDataLocations.EnumerateCandidateFolders());

        foreach (var plan in withoutKnownData)
        {
            if (!matched.TryGetValue(plan.App, out var folders))
            {
                continue;
            }

            foreach (var folder in folders)
            {
                // Data folders that live inside the install folder are already
                // counted once as part of the install total.
                if (plan.InstallPath is not null
                    && (IsSameOrChild(folder, plan.InstallPath) || IsSameOrChild(plan.InstallPath, folder)))
                {
                    continue;
                }

                plan.DataPaths.Add(folder);
            }
        }

        return plans;
    }

    /// <summary>
    /// Case-insensitive; the appended separator stops prefix matches, so C:\Foo\Bar is a child of
    /// C:\Foo but C:\Foobar is not.
    /// </summary>
    internal static bool IsSameOrChild(string path, string parent)
    {
        if (string.Equals(path, parent, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return path.StartsWith(Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// If attributes cannot be read, the path is treated as a reparse point and skipped.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return true;
        }
    }

    private sealed class ProgressTracker
    {
        private readonly IProgress<ScanProgress>? _progress;
        private int _total;
        private int _done;
        /// <summary>
        /// Starts at zero while TickCount64 counts milliseconds since startup, so the first
        /// completion is normally reported.
        /// </summary>
        private long _lastReportTick;

        public ProgressTracker(IProgress<ScanProgress>? progress) => _progress = progress;

        public void Phase(string message)
        {
            _progress?.Report(new ScanProgress { StatusMessage = message });
        }

        public void Start(int total)
        {
            _total = total;
            _progress?.Report(new ScanProgress { StatusMessage = $"Measuring {total} locations...", Percentage = 0 });
        }

        public void Completed(string path)
        {
            // Every completion is counted, even when its report is throttled away.
            var done = Interlocked.Increment(ref _done);
            var now = Environment.TickCount64;

            // Measurement calls complete concurrently; throttle to ~7 updates/second.
            var last = Volatile.Read(ref _lastReportTick);
            // Skips the update if one was sent in the last 150 ms; the compare-exchange lets only
            // one of several concurrent callers claim a window, which gives about seven updates a
            // second at most.
            if (now - last < 150 || Interlocked.CompareExchange(ref _lastReportTick, now, last) != last)
            {
                return;
            }

            _progress?.Report(new ScanProgress
            {
                CurrentPath = path,
                ScannedDirectoriesCount = done,
                Percentage = _total == 0 ? 100 : Math.Min(99, done * 100 / _total),
                StatusMessage = $"Measured {done} of {_total} locations"
            });
        }

        public void Done()
        {
            _progress?.Report(new ScanProgress { StatusMessage = "Analysis complete", Percentage = 100 });
        }
    }
}
