/*
 * Decides whether a filesystem path may be touched by cleanup. It uses a fixed set of protected
 * file names and source extensions, a set of protected folder prefixes built once in the
 * constructor from known Windows and user folders, and exclusions registered by callers. Each path
 * is passed through NormalizePath before comparison, and all sets ignore case. IsPathProtected is
 * the core check. EvaluateRisk, CanSafelyDelete and RevalidateBeforeAction each call it first,
 * then add category risk, item flags or a reparse-point test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Windows;

namespace StoragePilot.Cleanup;

/// <summary>
/// Concrete implementation of ISafetyEngine that strictly enforces path safety, reparse point checks, and protected Windows directory blacklisting.
/// </summary>
public class SafetyEngine : ISafetyEngine
{
    /// <summary>
    /// Exact names matched, ignoring case, against the last path segment by both IsPathProtected
    /// and IsProtectedEntryName.
    /// </summary>
    private static readonly HashSet<string> ProtectedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".gitignore", ".gitmodules", "package.json", "package-lock.json", "yarn.lock", "pnpm-lock.yaml",
        "requirements.txt", "pyproject.toml", "Cargo.toml", "Cargo.lock", "pom.xml", "build.gradle",
        "build.gradle.kts", "global.json", "appsettings.json"
    };

    /// <summary>
    /// Compared with Path.GetExtension output, which includes the leading dot, so 'Main.CS' yields
    /// '.CS' and matches.
    /// </summary>
    private static readonly HashSet<string> ProtectedSourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".cpp", ".c", ".h", ".java", ".py", ".js", ".ts", ".tsx", ".jsx", ".go", ".rs", ".php",
        ".swift", ".kt", ".kts", ".sql", ".sln", ".csproj", ".vbproj", ".vcxproj"
    };

    /// <summary>
    /// Normalized folder roots filled only by the constructor. A path equal to or beneath any of
    /// them is protected, apart from the Windows temp exception handled in IsPathProtected.
    /// </summary>
    private readonly HashSet<string> _protectedPrefixes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Normalized roots added at runtime through RegisterCustomExclusion. They are checked before
    /// the built-in prefixes and have no exceptions.
    /// </summary>
    private readonly HashSet<string> _customExclusions = new(StringComparer.OrdinalIgnoreCase);

    public SafetyEngine()
    {
        InitializeProtectedPaths();
    }

    /// <summary>
    /// Tests a bare entry name rather than a full path, so it needs no normalization and no
    /// instance.
    /// </summary>
    internal static bool IsProtectedEntryName(string name)
    {
        if (string.Equals(name, ".git", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "pagefile.sys", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "hiberfil.sys", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "swapfile.sys", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "NTUSER.DAT", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ProtectedFileNames.Contains(name) || ProtectedSourceExtensions.Contains(Path.GetExtension(name));
    }

    /// <summary>
    /// AddPrefix drops known-folder lookups that come back blank, so a machine lacking one of these
    /// folders simply gets fewer prefixes.
    /// </summary>
    private void InitializeProtectedPaths()
    {
        // Windows core folders
        AddPrefix(WindowsKnownFolders.GetWindowsPath());
        AddPrefix(WindowsKnownFolders.GetSystem32Path());
        AddPrefix(WindowsKnownFolders.GetProgramFilesPath());
        AddPrefix(WindowsKnownFolders.GetProgramFilesX86Path());

        // User core folders
        var userProfile = WindowsKnownFolders.GetUserProfilePath();
        // With no profile path, Path.Combine would produce bare relative names such as
        // 'Documents', so the user subfolders are skipped entirely.
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            AddPrefix(Path.Combine(userProfile, "Documents"));
            AddPrefix(Path.Combine(userProfile, "Desktop"));
            AddPrefix(Path.Combine(userProfile, "Pictures"));
            AddPrefix(Path.Combine(userProfile, "Music"));
            AddPrefix(Path.Combine(userProfile, "Videos"));
            AddPrefix(Path.Combine(userProfile, "OneDrive"));
        }

        var programData = WindowsKnownFolders.GetProgramDataPath();
        if (!string.IsNullOrWhiteSpace(programData))
        {
            AddPrefix(Path.Combine(programData, "Microsoft"));
        }
    }

    /// <summary>
    /// Stores only non-empty normalized paths; entries differing only in case collapse into one in
    /// the set.
    /// </summary>
    private void AddPrefix(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var normalized = NormalizePath(path);
        if (!string.IsNullOrEmpty(normalized))
        {
            _protectedPrefixes.Add(normalized);
        }
    }

    /// <summary>
    /// Does not throw. It tries SafePathCanonicalizer first, then Path.GetFullPath with trailing
    /// separators trimmed, then the raw text with trailing separators trimmed. Blank input gives an
    /// empty string, which AddPrefix and RegisterCustomExclusion treat as nothing to add.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try
        {
            return SafePathCanonicalizer.Canonicalize(path);
        }
        catch
        {
            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }
    }

    /// <summary>
    /// Returns true for blank input and for stream syntax. It then tests the normalized path in
    /// order: drive root, the profile folder itself, .git and system file names, protected names
    /// and extensions, custom exclusions, and finally the built-in prefixes. Only a path that
    /// passes every step returns false.
    /// </summary>
    public bool IsPathProtected(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;

        // Alternate Data Stream check
        if (ContainsAlternateDataStream(path)) return true;

        // The stream check above runs on the raw input, so a colon past the drive letter is
        // rejected before normalization.
        var normalizedPath = NormalizePath(path);

        // 1. Check drive root
        var rootPath = Path.GetPathRoot(normalizedPath);
        // Both sides are trimmed so 'C:' and 'C:\' compare equal: GetPathRoot of 'C:\' is 'C:\',
        // which trims to 'C:'. A null root never equals the path.
        if (rootPath?.TrimEnd('\\', '/') == normalizedPath.TrimEnd('\\', '/'))
        {
            return true; // Cannot delete drive root (e.g. C:\)
        }

        // 2. Check the user home profile directory itself (e.g. C:\Users\User)
        var userProfile = NormalizePath(WindowsKnownFolders.GetUserProfilePath());
        // Only the profile folder itself is blocked here. Its other contents stay open unless a
        // listed subfolder prefix or a later check catches them.
        if (string.Equals(normalizedPath, userProfile, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // 3. Fast string-level protection for sensitive file names and extensions
        if (normalizedPath.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.Contains("\\.git\\", StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.Contains("/.git/", StringComparison.OrdinalIgnoreCase))
        {
            // Reached for a path ending in '.git', which also matches names such as 'repo.git', or
            // one passing through a .git folder with either separator.
            return true;
        }

        // GetFileName returns the last segment, so for a directory path the folder's own name is
        // compared against these names.
        var fileName = Path.GetFileName(normalizedPath);
        if (string.Equals(fileName, "pagefile.sys", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "hiberfil.sys", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "swapfile.sys", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "bootmgr", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "NTUSER.DAT", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only the last segment carries an extension, so 'C:\src\App.csproj' is protected by
        // '.csproj' wherever its folder is.
        if (ProtectedFileNames.Contains(fileName) || ProtectedSourceExtensions.Contains(Path.GetExtension(normalizedPath)))
        {
            return true;
        }

        // 4. Check custom exclusions
        foreach (var exclusion in _customExclusions)
        {
            // An exclusion protects its own folder and everything beneath it.
            if (IsSubPathOf(normalizedPath, exclusion))
            {
                return true;
            }
        }

        // 5. Check against known protected prefixes
        foreach (var prefix in _protectedPrefixes)
        {
            // Allow cleanup of Windows temp files but protect the rest of Windows directory
            if (string.Equals(prefix, NormalizePath(WindowsKnownFolders.GetWindowsPath()), StringComparison.OrdinalIgnoreCase))
            {
                // With the Windows folder at 'C:\Windows', a path such as 'C:\Windows\Temp\a.tmp'
                // skips only this prefix, and is allowed if no other prefix matches.
                // 'C:\Windows\Temp' itself falls through and stays protected.
                var windowsTemp = NormalizePath(WindowsKnownFolders.GetWindowsTempPath());
                if (IsSubPathOf(normalizedPath, windowsTemp) && !string.Equals(normalizedPath, windowsTemp, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            if (IsSubPathOf(normalizedPath, prefix))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Requires a separator after the parent, so 'C:\Program Files (x86)\app' is not treated as
    /// under 'C:\Program Files'. Equal paths count as inside.
    /// </summary>
    private static bool IsSubPathOf(string candidatePath, string parentPath)
    {
        if (string.Equals(candidatePath, parentPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return candidatePath.StartsWith(parentPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For 'C:\a.txt:data' the search from index 2 finds the colon at index 8 and returns true.
    /// 'C:\a.txt' has no such colon, and inputs of two characters or fewer are never flagged.
    /// </summary>
    private static bool ContainsAlternateDataStream(string path)
    {
        // ADS file names contain a colon after the drive letter / root separator.
        return path.Length > 2 && path.IndexOf(':', 2) >= 0; // ignore colon inside drive letter (index 1)
    }

    /// <summary>
    /// Protection overrides the category: a protected path is Protected whatever its category.
    /// Categories not listed default to Review.
    /// </summary>
    public RiskLevel EvaluateRisk(string path, CleanupCategory category)
    {
        if (IsPathProtected(path))
        {
            return RiskLevel.Protected;
        }

        // Base category risk mapping
        return category switch
        {
            CleanupCategory.UserTemp => RiskLevel.Safe,
            CleanupCategory.WindowsTemp => RiskLevel.Safe,
            CleanupCategory.RecycleBin => RiskLevel.Safe,
            CleanupCategory.WindowsCache => RiskLevel.Safe,
            CleanupCategory.BrowserCache => RiskLevel.Safe,
            CleanupCategory.AppCache => RiskLevel.LowRisk,
            CleanupCategory.PackageCache => RiskLevel.LowRisk,
            CleanupCategory.DockerData => RiskLevel.Review,
            CleanupCategory.LargeFiles => RiskLevel.Review,
            _ => RiskLevel.Review
        };
    }

    /// <summary>
    /// Checks in order the item's own flag, live path protection, then the stored risk level. The
    /// first failing reason goes out through the parameter, which is null only on success.
    /// </summary>
    public bool CanSafelyDelete(CleanupItem item, out string? safetyViolationReason)
    {
        if (item.IsProtected)
        {
            safetyViolationReason = "Item is explicitly flagged as protected.";
            return false;
        }

        if (IsPathProtected(item.Path))
        {
            safetyViolationReason = $"Path '{item.Path}' is within a protected system or user directory.";
            return false;
        }

        // Check risk thresholds
        if (item.RiskLevel == RiskLevel.Protected)
        {
            safetyViolationReason = "Item has a Protected risk level.";
            return false;
        }

        safetyViolationReason = null;
        return true;
    }

    public IReadOnlyList<string> GetProtectedPaths()
    {
        // Returns a copy, so callers cannot change the set; custom exclusions are not included.
        return _protectedPrefixes.ToList();
    }

    /// <summary>
    /// Exclusions only accumulate, since there is no removal; blank input is ignored.
    /// </summary>
    public void RegisterCustomExclusion(string path)
    {
        var normalized = NormalizePath(path);
        if (!string.IsNullOrEmpty(normalized))
        {
            _customExclusions.Add(normalized);
        }
    }

    /// <summary>
    /// A blank path and any exception from the lookup both yield false.
    /// </summary>
    public bool IsReparsePoint(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            return SafePathCanonicalizer.IsReparsePoint(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// CleanupItemAsync calls this just before deletion. It repeats the protection check and adds a
    /// reparse-point test, which is skipped when the path no longer exists, so a vanished path
    /// passes. Any exception becomes a failure with its message as the reason.
    /// </summary>
    public bool RevalidateBeforeAction(string path, out string? violationReason)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            violationReason = "Path is empty or invalid.";
            return false;
        }

        try
        {
            // Check protection state again
            if (IsPathProtected(path))
            {
                violationReason = $"Path '{path}' is within a protected directory or matches system exclusions.";
                return false;
            }

            // Re-evaluate if path is a reparse point (symlink/junction)
            if (File.Exists(path) || Directory.Exists(path))
            {
                if (IsReparsePoint(path))
                {
                    violationReason = $"Path '{path}' is a reparse point (symlink/junction) which is strictly forbidden from deletion.";
                    return false;
                }
            }

            violationReason = null;
            return true;
        }
        catch (Exception ex)
        {
            violationReason = $"Path revalidation failed with error: {ex.Message}";
            return false;
        }
    }
}
