using System.Diagnostics;

namespace StoragePilot.Windows;

/// <summary>Opens folders and selects files in File Explorer; does nothing where there is no Explorer.</summary>
public static class ShellLauncher
{
    public static void OpenFolder(string path)
    {
        if (OperatingSystem.IsWindows() && Directory.Exists(path))
        {
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path }, UseShellExecute = false });
        }
    }

    public static void HighlightFile(string path)
    {
        if (OperatingSystem.IsWindows() && Path.Exists(path))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
        }
    }
}
