using System.Runtime.InteropServices;
using System.Text;

namespace StoragePilot.Windows;

/// <summary>Turns a path into the one form the safety checks compare (full, long-name, no trailing separator).</summary>
public static class SafePathCanonicalizer
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(string shortPath, StringBuilder longPath, uint bufferLength);

    /// <summary>Throws for a path that cannot be made full; the caller falls back to its own normalization.</summary>
    public static string Canonicalize(string path)
    {
        string full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows() && full.Contains('~') && Path.Exists(full))
        {
            // 8.3 short names (PROGRA~1) must not slip past the protected prefixes.
            var buffer = new StringBuilder(1024);
            uint length = GetLongPathNameW(full, buffer, (uint)buffer.Capacity);
            if (length > 0 && length < buffer.Capacity)
            {
                full = buffer.ToString();
            }
        }

        string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 ? full : trimmed;
    }

    /// <summary>True for a junction, symbolic link or other reparse point; false for a path that does not exist.</summary>
    public static bool IsReparsePoint(string path)
    {
        return (File.Exists(path) || Directory.Exists(path))
            && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }
}
