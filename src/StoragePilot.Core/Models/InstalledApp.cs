/*
 * Describes one installed application and derives two flags from its fields: whether it can be
 * uninstalled and whether it looks like a shared component.
 */
namespace StoragePilot.Core.Models;

public sealed class InstalledApp
{
    public required string Name { get; init; }
    public string Publisher { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public DateTime? InstallDate { get; init; }
    public string? InstallLocation { get; init; }
    public long EstimatedSizeBytes { get; init; }
    public string Source { get; init; } = "Desktop";
    public string? KnownDataFolder { get; init; }
    public string? UninstallCommand { get; init; }
    public string? PackageFullName { get; init; }
    /// <summary>
    /// True when either an uninstall command or a package full name is present. Values that are
    /// only whitespace count as absent.
    /// </summary>
    public bool CanUninstall =>
        !string.IsNullOrWhiteSpace(UninstallCommand) ||
        !string.IsNullOrWhiteSpace(PackageFullName);

    private static readonly string[] SharedComponentMarkers =
    [
        "Redistributable", "Runtime", ".NET", "WebView2", "SDK",
        "Driver", "Framework", "OpenJDK", "Java"
    ];

    /// <summary>
    /// A name matches if it contains any marker as a case-insensitive substring. For example,
    /// "Microsoft Edge WebView2 Runtime" matches both "WebView2" and "Runtime".
    /// </summary>
    public bool IsSharedComponent =>
        SharedComponentMarkers.Any(marker => Name.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
