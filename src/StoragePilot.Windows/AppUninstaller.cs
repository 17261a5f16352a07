/*
 * Chooses how to remove an app: a Store package through PowerShell's Remove-AppxPackage, anything
 * else through its registered uninstall command, split into program and arguments and started
 * elevated through the shell. It waits for that process, maps a declined prompt or a cancel exit
 * code to Cancelled and any code other than success or reboot-required to Failed, and only after
 * success removes an install folder left empty.
 */
using System.ComponentModel;
using System.Diagnostics;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Windows;

/// <summary>Runs an app's own uninstaller (or removes its Store package) and waits for it. Off Windows: NotSupported.</summary>
public sealed class AppUninstaller : IAppUninstaller
{
    private const int ErrorCancelled = 1223;
    private const int MsiUserExit = 1602;
    private const int MsiRebootRequired = 3010;

    public async Task<AppUninstallOutcome> UninstallAsync(InstalledApp app, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows() || !app.CanUninstall)
        {
            return new AppUninstallOutcome(AppUninstallStatus.NotSupported, $"{app.Name} cannot be uninstalled from StoragePilot.");
        }

        // A non-empty PackageFullName selects the Store path; otherwise the ! assumes a desktop
        // app that gets this far has an UninstallCommand.
        var start = app.PackageFullName is { Length: > 0 } package
            ? new ProcessStartInfo("powershell.exe") { ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", $"Remove-AppxPackage -Package '{package}'" }, CreateNoWindow = true }
            : SplitCommand(app.UninstallCommand!);

        int exitCode;
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The uninstaller did not start.");
            // Cancelling ct ends this wait with an OperationCanceledException; it does not stop
            // the uninstaller process.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            exitCode = process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // Declining the runas elevation prompt makes Process.Start throw with this code, so no
            // uninstaller ran.
            return new AppUninstallOutcome(AppUninstallStatus.Cancelled, $"Uninstalling {app.Name} was declined. Nothing was removed.");
        }

        if (exitCode is ErrorCancelled or MsiUserExit)
        {
            return new AppUninstallOutcome(AppUninstallStatus.Cancelled, $"Uninstalling {app.Name} was cancelled. Nothing was removed.");
        }

        // 0 and 3010 count as success; any other code, say 5, gives Failed with that number in the
        // message.
        if (exitCode is not (0 or MsiRebootRequired))
        {
            return new AppUninstallOutcome(AppUninstallStatus.Failed, $"The uninstaller of {app.Name} ended with code {exitCode}.");
        }

        // Only after success: an install folder the uninstaller left empty goes too.
        if (Directory.Exists(app.InstallLocation) && !Directory.EnumerateFileSystemEntries(app.InstallLocation).Any())
        {
            // Non-recursive delete, so it only succeeds on a folder still empty; a null
            // InstallLocation never gets here because Directory.Exists returns false for it.
            Directory.Delete(app.InstallLocation);
        }

        return new AppUninstallOutcome(AppUninstallStatus.UninstallerLaunched, $"{app.Name} was uninstalled by its own uninstaller.");
    }

    /// <summary>"C:\Path\unins000.exe" /SILENT, C:\Program Files\App\uninst.exe /S or MsiExec.exe /X{GUID}: program, then arguments.</summary>
    private static ProcessStartInfo SplitCommand(string command)
    {
        command = command.Trim();
        int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        int split = command.StartsWith('"') ? command.IndexOf('"', 1) + 1 : exe >= 0 ? exe + 4 : command.IndexOf(' ');
        // -1 from a command with no space, or 0 from a missing closing quote, makes the whole
        // command the program.
        if (split <= 0)
        {
            split = command.Length;
        }

        return new ProcessStartInfo(command[..split].Trim('"'), command[split..].Trim()) { UseShellExecute = true, Verb = "runas" };
    }
}
