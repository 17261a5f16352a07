using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Cleanup;

/// <summary>Checks the cleanup providers share just before they delete.</summary>
public static class CleanupProviderSafety
{
    /// <summary>Recursive enumeration that never enters or returns junctions and symbolic links.</summary>
    public static EnumerationOptions RecursiveNoReparseOptions { get; } = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>On false the result already carries Skipped and the reason; the caller returns it as is.</summary>
    public static bool TryRevalidate(ISafetyEngine safetyEngine, string path, CleanupResult result)
    {
        // result is written only on failure; on success it is left untouched.
        if (safetyEngine.RevalidateBeforeAction(path, out var violationReason))
        {
            return true;
        }

        result.Status = CleanupItemStatus.Skipped;
        result.ErrorMessage = violationReason;
        return false;
    }

    /// <summary>True when a junction or symbolic link sits anywhere below the folder: a recursive delete would reach outside it.</summary>
    public static bool ContainsReparsePointInTree(string path, ISafetyEngine safetyEngine, CancellationToken ct, out string? reason)
    {
        // AttributesToSkip = 0 replaces the default skip of hidden and system entries, so links
        // carrying those attributes are still found.
        var everything = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = 0 };
        // Walks one level at a time, so every entry is tested before anything below it is entered.
        var pending = new Stack<string>([path]);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop(), "*", everything))
            {
                if (safetyEngine.IsReparsePoint(entry))
                {
                    reason = $"'{entry}' is a junction or symbolic link; the folder was left untouched.";
                    return true;
                }

                // Directory.Exists would follow a link, but any link has already returned above,
                // so only real folders are pushed.
                if (Directory.Exists(entry))
                {
                    pending.Push(entry);
                }
            }
        }

        reason = null;
        return false;
    }
}
