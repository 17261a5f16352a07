using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces;

/// <summary>
/// Handles safe, idempotent initialization and schema upgrades for SQLite database.
/// Ensures migration steps run exactly once, are thread-safe, and support fallback backups on failure.
/// </summary>
public interface IDatabaseMigrationService
{
    /// <summary>
    /// Executes all pending schema migrations sequentially.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Result indicating success, migrations applied, and any error details.</returns>
    Task<DatabaseInitializationResult> InitializeAsync(CancellationToken ct = default);
}
