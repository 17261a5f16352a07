/*
 * Reports a recovery restore attempt: its status, destination path and message. Succeeded is true
 * only for the Success status.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public sealed class RecoveryRestoreResult
{
    public RecoveryRestoreStatus Status { get; set; }

    public string DestinationPath { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public bool Succeeded => Status == RecoveryRestoreStatus.Success;
}
