namespace StoragePilot.Windows;

/// <summary>
/// Well-known folder locations. Each method returns an empty string when the folder does not exist
/// on this system (for example the Windows folder on another OS), so callers simply skip it.
/// </summary>
public static class WindowsKnownFolders
{
    public static string GetLocalAppDataPath() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string GetUserTempPath() => Path.TrimEndingDirectorySeparator(Path.GetTempPath());

    public static string GetWindowsPath() =>
        FirstNonEmpty(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetEnvironmentVariable("SystemRoot"));

    public static string GetWindowsTempPath()
    {
        string windows = GetWindowsPath();
        return windows.Length == 0 ? string.Empty : Path.Combine(windows, "Temp");
    }

    public static string GetSystem32Path() => Environment.GetFolderPath(Environment.SpecialFolder.System);

    public static string GetProgramFilesPath() => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public static string GetProgramFilesX86Path() => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    public static string GetUserProfilePath() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string GetProgramDataPath() =>
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : string.Empty;

    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
}
