/*
 * An immutable result of database setup, built through Success or Failure.
 */
namespace StoragePilot.Core.Models;

public sealed record DatabaseInitializationResult
{
    public bool IsSuccess { get; init; }
    public bool LegacyDatabaseBaselined { get; init; }
    public string Message { get; init; }
    public string? BackupPath { get; init; }
    public string? RecoveryCopyPath { get; init; }
    public IReadOnlyList<string> AppliedMigrations { get; init; }

    /// <summary>
    /// Ensures Message and AppliedMigrations are never null, even when an initializer leaves them
    /// out.
    /// </summary>
    public DatabaseInitializationResult()
    {
        Message = string.Empty;
        AppliedMigrations = Array.Empty<string>();
    }

    /// <summary>
    /// Success never sets RecoveryCopyPath. The baselining flag and backup path are optional.
    /// </summary>
    public static DatabaseInitializationResult Success(
        string message,
        IReadOnlyList<string> appliedMigrations,
        bool legacyDatabaseBaselined = false,
        string? backupPath = null)
    {
        return new DatabaseInitializationResult
        {
            IsSuccess = true,
            Message = message,
            AppliedMigrations = appliedMigrations,
            LegacyDatabaseBaselined = legacyDatabaseBaselined,
            BackupPath = backupPath
        };
    }

    /// <summary>
    /// Failure leaves AppliedMigrations empty and BackupPath null. Only a recovery copy path can be
    /// attached.
    /// </summary>
    public static DatabaseInitializationResult Failure(string message, string? recoveryCopyPath = null)
    {
        return new DatabaseInitializationResult
        {
            IsSuccess = false,
            Message = message,
            RecoveryCopyPath = recoveryCopyPath
        };
    }
}
