using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    public interface ISafetyEngine
    {
        bool IsPathProtected(string path);
        /// <summary>
        /// Risk depends on the category as well as the path, so one path can rate differently per
        /// category.
        /// </summary>
        RiskLevel EvaluateRisk(string path, Enums.CleanupCategory category);
        /// <summary>
        /// C# requires the out reason on every return, so callers can always log it.
        /// </summary>
        bool CanSafelyDelete(CleanupItem item, out string safetyViolationReason);
        
        /// <summary>
        /// Revalidates that the file or folder at path still exists and has not turned into a junction/symlink.
        /// </summary>
        bool RevalidateBeforeAction(string path, out string violationReason);
        
        /// <summary>
        /// Checks if a path is a junction point or symbolic link.
        /// </summary>
        bool IsReparsePoint(string path);
        
        IReadOnlyList<string> GetProtectedPaths();
        void RegisterCustomExclusion(string path);
    }
}
