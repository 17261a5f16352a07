/*
 * Collects installed apps on a background task: first the uninstall entries of the 64-bit machine,
 * 32-bit machine and current-user registry views, then the user's Store package keys. Duplicates
 * by name and version are dropped with the first one kept, so earlier sources win, and the list
 * comes back newest install date first. Off Windows it returns an empty list without touching the
 * registry.
 */
using System.Globalization;
using Microsoft.Win32;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Windows;

/// <summary>
/// Installed desktop programs from the Uninstall registry keys (machine 64-bit, machine 32-bit, user)
/// and Store packages from the current user's AppModel package repository. Off Windows: none.
/// </summary>
public sealed class InstalledAppsProvider : IInstalledAppsProvider
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    public Task<IReadOnlyList<InstalledApp>> GetInstalledAppsAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult<IReadOnlyList<InstalledApp>>(Array.Empty<InstalledApp>());
        }

        return Task.Run(() =>
        {
            var apps = new List<InstalledApp>();
            // Keys are "Name|Version" compared case-insensitively, so an app listed in both the
            // 64-bit and 32-bit views is counted once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(UninstallKey);
                // A missing Uninstall key gives null and so no entries from that view.
                foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                {
                    // Checked per subkey, so cancellation surfaces as a cancelled task partway
                    // through a view.
                    ct.ThrowIfCancellationRequested();
                    using var key = uninstall!.OpenSubKey(name);
                    if (ReadDesktopApp(key) is { } app && seen.Add(app.Name + "|" + app.Version))
                    {
                        apps.Add(app);
                    }
                }
            }

            using (var packages = Registry.CurrentUser.OpenSubKey(PackagesKey))
            {
                foreach (var fullName in packages?.GetSubKeyNames() ?? [])
                {
                    ct.ThrowIfCancellationRequested();
                    using var key = packages!.OpenSubKey(fullName);
                    if (ReadStorePackage(fullName, key) is { } app && seen.Add(app.Name + "|" + app.Version))
                    {
                        apps.Add(app);
                    }
                }
            }

            // Store entries have no InstallDate and sort as DateTime.MinValue, so they end up
            // after all dated apps; ties keep their insertion order.
            return (IReadOnlyList<InstalledApp>)apps.OrderByDescending(app => app.InstallDate ?? DateTime.MinValue).ToList();
        }, ct);
    }

    private static InstalledApp? ReadDesktopApp(RegistryKey? key)
    {
        var name = key?.GetValue("DisplayName") as string;
        if (key is null || string.IsNullOrWhiteSpace(name)
            || key.GetValue("SystemComponent") is 1
            || key.GetValue("ParentKeyName") is not null)
        {
            return null;
        }

        return new InstalledApp
        {
            Name = name.Trim(),
            Publisher = key.GetValue("Publisher") as string ?? string.Empty,
            Version = key.GetValue("DisplayVersion") as string ?? string.Empty,
            InstallDate = DateTime.TryParseExact(key.GetValue("InstallDate") as string, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            InstallLocation = (key.GetValue("InstallLocation") as string)?.Trim('"', ' '),
            EstimatedSizeBytes = key.GetValue("EstimatedSize") is int kilobytes ? kilobytes * 1024L : 0,
            UninstallCommand = key.GetValue("QuietUninstallString") as string ?? key.GetValue("UninstallString") as string,
            Source = "Desktop"
        };
    }

    private static InstalledApp? ReadStorePackage(string fullName, RegistryKey? key)
    {
        var name = key?.GetValue("DisplayName") as string;
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('@'))
        {
            return null; // frameworks and resource packages carry no readable name
        }

        // Name_Version_Architecture_ResourceId_PublisherId -> family name Name_PublisherId
        var parts = fullName.Split('_');
        var localAppData = WindowsKnownFolders.GetLocalAppDataPath();
        return new InstalledApp
        {
            Name = name,
            Version = parts.Length > 1 ? parts[1] : string.Empty,
            InstallLocation = key!.GetValue("PackageRootFolder") as string,
            KnownDataFolder = parts.Length >= 5 ? Path.Combine(localAppData, "Packages", parts[0] + "_" + parts[^1]) : null,
            PackageFullName = fullName,
            Source = "Store"
        };
    }
}
