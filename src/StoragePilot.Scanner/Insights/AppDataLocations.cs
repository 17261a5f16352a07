namespace StoragePilot.Scanner.Insights;

/// <summary>
/// The folders where applications keep their data (Roaming, Local, LocalLow, ProgramData) and the
/// shared roots that hold many apps at once, so an app's install location is only measured when it
/// is a folder of its own.
/// </summary>
public sealed class AppDataLocations
{
    /// <summary>
    /// Data roots are the only places EnumerateCandidateFolders looks in for per-app data folders.
    /// </summary>
    private readonly IReadOnlyList<string> _dataRoots;
    private readonly IReadOnlyList<string> _sharedRoots;

    public AppDataLocations(IEnumerable<string> dataRoots, IEnumerable<string> sharedRoots)
    {
        _dataRoots = Normalize(dataRoots);
        // Data roots are also shared roots. An install location equal to %LOCALAPPDATA%, or a
        // parent of it, is refused the same way Program Files is.
        _sharedRoots = Normalize(sharedRoots.Concat(_dataRoots));
    }

    public static AppDataLocations ForCurrentUser()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] dataRoots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            local,
            string.IsNullOrEmpty(profile) ? string.Empty : Path.Combine(profile, "AppData", "LocalLow"),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
        ];
        string[] sharedRoots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            profile,
            string.IsNullOrEmpty(local) ? string.Empty : Path.Combine(local, "Programs")
        ];
        return new AppDataLocations(dataRoots, sharedRoots);
    }

    /// <summary>False for a drive root, a shared root or a folder above one: measuring those would count other apps.</summary>
    public bool IsSpecificInstallFolder(string path)
    {
        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            return false;
        }

        // Both sides are trimmed the same way and a root keeps its separator, so C:\ compares
        // equal to C:\ and a whole drive is refused.
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? string.Empty), full, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The folder is refused when any shared root is the folder itself or lies under it.
        // C:\Users fails because it holds the profile; C:\Program Files\Foo passes.
        return !_sharedRoots.Any(root => StorageInsightsService.IsSameOrChild(root, full));
    }

    /// <summary>The immediate sub-folders of every data root, reparse points left out.</summary>
    public IEnumerable<string> EnumerateCandidateFolders()
    {
        foreach (string root in _dataRoots.Where(Directory.Exists))
        {
            string[] folders;
            try
            {
                folders = Directory.GetDirectories(root);
            }
            catch
            {
                // An unreadable root is skipped and the other roots are still listed.
                continue;
            }

            foreach (string folder in folders)
            {
                // Junctions and links are left out so that no folder is reached through two paths.
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0)
                {
                    yield return folder;
                }
            }
        }
    }

    /// <summary>
    /// Blank entries come from special folders the system does not define. Full paths without
    /// trailing separators and without duplicates keep every later comparison on one form.
    /// </summary>
    private static List<string> Normalize(IEnumerable<string> paths) => paths
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
