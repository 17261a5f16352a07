/*
 * Assigns folder paths to installed apps by comparing each normalized folder name with keys built
 * from the app's display name. BuildKeys uses CoreName to strip parenthesized text, version
 * numbers and noise words, uses Normalize to keep only lowercase letters and digits, and then
 * appends aliases. Match scores every folder against every app's keys, and falls back to the
 * publisher name only when no app scored. Folders that match nothing are left out of the result.
 */
using System.Text.RegularExpressions;
using StoragePilot.Core.Models;

namespace StoragePilot.Scanner.Insights;

public static partial class AppDataMatcher
{
    /// <summary>
    /// These words are too common to identify an app. They reject folder keys, core and tail keys,
    /// and publisher tokens.
    /// </summary>
    private static readonly HashSet<string> GenericTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft","windows","google","apple","intel","nvidia","amd","adobe","oracle","mozilla",
        "app","apps","data","cache","common","tools","update","updater","software","inc","llc","ltd",
        "corporation","corp","the","client","desktop","studio","player","service","runtime","package",
        "packages","program","programs","setup","installer","sdk"
    };

    /// <summary>
    /// Extra keys are appended when a key built from the name equals an entry here, so
    /// visualstudiocode also matches a folder named code.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["visualstudiocode"] = ["code"],
        ["dockerdesktop"] = ["docker", "dockerdesktop"],
        ["obsstudio"] = ["obsstudio"],
        ["githubdesktop"] = ["githubdesktop"],
        ["androidstudio"] = ["android", "google"]
    };

    private static readonly HashSet<string> NoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "x64","x86","arm64","64-bit","32-bit","version","build","user","machine","edition"
    };

    /// <summary>Associates discovered folders with installed apps by matching names, aliases and publisher peers.</summary>
    public static Dictionary<InstalledApp, List<string>> Match(IReadOnlyList<InstalledApp> apps,
                                                               IEnumerable<string> candidateFolders)
    {
        Dictionary<InstalledApp, List<string>> map = [];
        // Keys are built once per app, not once per folder.
        Dictionary<InstalledApp, IReadOnlyList<string>> keysByApp = apps.ToDictionary(app => app, BuildKeys);

        // Publisher-level match: a folder matching only the publisher's main name maps
        // uniquely when exactly one app of that publisher is installed.
        Dictionary<string, InstalledApp> publisherUnique = apps
            .Select(app => (app, Key: PublisherToken(app.Publisher)))
            .Where(x => x.Key.Length >= 4 && !GenericTokens.Contains(x.Key))
            .GroupBy(x => x.Key)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single().app);

        foreach (string folder in candidateFolders)
        {
            // Leading dots are dropped, so .OBS-Studio normalizes to obsstudio. Keys shorter than
            // three characters, or equal to a generic word, are skipped.
            string folderKey = Normalize(Path.GetFileName(folder).TrimStart('.'));
            if (folderKey.Length < 3 || GenericTokens.Contains(folderKey))
            {
                continue;
            }

            InstalledApp? best = null;
            int bestScore = 0;
            // Only a strictly higher score replaces the current best, so on a tie the app
            // enumerated first keeps the folder.
            foreach ((InstalledApp app, IReadOnlyList<string> keys) in keysByApp)
            {
                int score = Score(folderKey, keys);
                if (score > bestScore)
                {
                    best = app;
                    bestScore = score;
                }
            }

            // The publisher fallback applies only when no app scored above zero.
            if (best is null && publisherUnique.TryGetValue(folderKey, out InstalledApp? byPublisher))
            {
                best = byPublisher;
            }

            if (best is null)
            {
                continue;
            }

            if (!map.TryGetValue(best, out List<string>? list))
            {
                map[best] = list = [];
            }

            list.Add(folder);
        }

        return map;
    }

    /// <summary>
    /// Returns the best result over all keys: 3 for an exact match, 2 when the folder key starts
    /// with a key of at least five characters, otherwise 0. With key docker, folder docker scores 3
    /// and dockerdesktopdata scores 2.
    /// </summary>
    private static int Score(string folderKey, IReadOnlyList<string> keys)
    {
        int score = 0;
        foreach (string key in keys)
        {
            if (folderKey == key)
            {
                score = Math.Max(score, 3);
            }
            else if (key.Length >= 5 && folderKey.StartsWith(key, StringComparison.Ordinal))
            {
                score = Math.Max(score, 2);
            }
        }

        return score;
    }

    internal static IReadOnlyList<string> BuildKeys(InstalledApp app)
    {
        // For example, Docker Desktop (x64) 4.2 loses (x64) and the version-like 4.2, which leaves
        // Docker Desktop.
        string core = CoreName(app.Name);
        List<string> keys = [];

        string coreKey = Normalize(core);
        if (coreKey.Length >= 3 && !GenericTokens.Contains(coreKey))
        {
            keys.Add(coreKey);
        }

        // For a multi-word name, the words after the first form a second key. Visual Studio Code
        // gives studiocode. This key needs at least four characters and must not be a generic
        // word.
        string[] words = core.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 1)
        {
            string tail = Normalize(string.Join(' ', words.Skip(1)));
            if (tail.Length >= 4 && !GenericTokens.Contains(tail))
            {
                keys.Add(tail);
            }
        }

        // The loop iterates a copy, because AddRange would otherwise change the list being
        // enumerated. Aliases are looked up only for keys built from the name.
        foreach (string key in keys.ToList())
        {
            if (Aliases.TryGetValue(key, out string[]? extra))
            {
                keys.AddRange(extra);
            }
        }

        // Distinct removes keys that an alias repeats, e.g. dockerdesktop from both the name and
        // its alias.
        return keys.Distinct().ToList();
    }

    internal static string CoreName(string displayName)
    {
        string trimmed = ParenthesesRegex().Replace(displayName, " ");
        // The name is split on spaces, hyphens and underscores, so the rejoined name is separated
        // by single spaces only.
        IEnumerable<string> words = trimmed.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !VersionLikeRegex().IsMatch(word))
            .Where(word => !NoiseWords.Contains(word));
        return string.Join(' ', words).Trim();
    }

    internal static string Normalize(string value)
    {
        System.Text.StringBuilder builder = new(value.Length);
        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        return builder.ToString();
    }

    private static string PublisherToken(string publisher)
    {
        // Only the publisher's first word counts, so JetBrains s.r.o. gives jetbrains.
        string? first = publisher.Split([' ', ',', '.'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return first is null ? string.Empty : Normalize(first);
    }

    [GeneratedRegex(@"\([^)]*\)")]
    private static partial Regex ParenthesesRegex();

    /// <summary>
    /// Matches whole words such as 2024, 1.2.3 or v10.0, ignoring case.
    /// </summary>
    [GeneratedRegex(@"^v?\d+([.\d]*)$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionLikeRegex();
}
