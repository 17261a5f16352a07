/*
 * Carries the status of an app uninstall attempt together with a message describing it.
 */
namespace StoragePilot.Core.Models;

public sealed record AppUninstallOutcome(AppUninstallStatus Status, string Message);
