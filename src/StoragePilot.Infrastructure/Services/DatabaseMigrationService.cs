/*
 * Brings a SQLite database up to the EF Core model once per service instance and caches the
 * outcome. `InitializeAsync` lets one caller at a time run `InitializeCoreAsync`. That method
 * resolves the file path and runs an integrity check. A database that has StoragePilot tables but
 * no EF history table is checked against `LegacySchema`, backed up, and enrolled by
 * `BaselineLegacyDatabaseAsync`. Pending migrations are then applied, integrity is checked again,
 * and old backups are pruned. Failures come back as result objects rather than exceptions. Backups
 * use SQLite's backup API beside the database, while recovery copies are raw file copies in a
 * `DatabaseRecovery` subfolder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Infrastructure.Data;

namespace StoragePilot.Infrastructure.Services;

/// <summary>
/// Safely brings the application database to the current EF Core model.
/// Existing user data is preserved; a transactionally consistent backup is
/// created before a pre-baseline database is adopted into migrations.
/// </summary>
public sealed class DatabaseMigrationService(IDbContextFactory<StoragePilotDbContext> contextFactory)
    : IDatabaseMigrationService
{
    /// <summary>
    /// EF Core reads migration state from this table, so whether it exists decides if the database
    /// is already under migrations or still needs a baseline.
    /// </summary>
    private const string HistoryTable = "__EFMigrationsHistory";
    /// <summary>
    /// Written as the ProductVersion of the single baseline history row.
    /// </summary>
    private const string EfProductVersion = "8.0.31";
    /// <summary>
    /// Number of newest `.backup` files that `PruneOldBackups` keeps; any older ones are deleted.
    /// </summary>
    private const int BackupRetentionCount = 5;
    private readonly IDbContextFactory<StoragePilotDbContext> _contextFactory = contextFactory;
    /// <summary>
    /// Set once and returned on every later call, whether it holds success or failure, so a failed
    /// initialization is not retried for the lifetime of this instance.
    /// </summary>
    private DatabaseInitializationResult? _completedResult;
    /// <summary>
    /// Lets only one caller run the initialization at a time; concurrent callers wait and then
    /// receive the cached result.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);

    public async Task<DatabaseInitializationResult> InitializeAsync(CancellationToken ct = default)
    {
        // Lock-free fast path for calls made after initialization has finished.
        if (_completedResult is not null)
            return _completedResult;

        await _initializationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the gate because another caller may have finished while this one
            // was waiting.
            if (_completedResult is not null)
                return _completedResult;

            _completedResult = await InitializeCoreAsync(ct).ConfigureAwait(false);
            return _completedResult;
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    private async Task<DatabaseInitializationResult> InitializeCoreAsync(CancellationToken ct)
    {
        try
        {
            // The context supplies the connection string and drives EF's migration calls;
            // inspection, checks and backups open their own raw `SqliteConnection`s.
            await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            var connectionString = db.Database.GetConnectionString();
            if (string.IsNullOrWhiteSpace(connectionString))
                return DatabaseInitializationResult.Failure("StoragePilot database connection string is missing.");

            var builder = new SqliteConnectionStringBuilder(connectionString);
            if (string.IsNullOrWhiteSpace(builder.DataSource))
                return DatabaseInitializationResult.Failure("StoragePilot database path is missing.");

            // A relative DataSource resolves against the current directory, so `app.db` run from
            // `C:\Data` becomes `C:\Data\app.db`.
            var databasePath = Path.GetFullPath(builder.DataSource);
            var databaseDirectory = Path.GetDirectoryName(databasePath);
            if (string.IsNullOrWhiteSpace(databaseDirectory))
                return DatabaseInitializationResult.Failure("StoragePilot database directory could not be resolved.");

            // The directory must exist before migration can create a new database file in it.
            Directory.CreateDirectory(databaseDirectory);
            // A zero-length or missing file counts as new, so it gets no integrity check, no
            // baseline and no backup.
            var databaseExisted = File.Exists(databasePath) && new FileInfo(databasePath).Length > 0;
            string? backupPath = null;
            var legacyBaselined = false;

            if (databaseExisted)
            {
                // Runs before any write. A failing check makes raw copies of the files and stops,
                // leaving the database untouched.
                var integrity = await RunQuickCheckAsync(connectionString, ct).ConfigureAwait(false);
                if (!integrity.IsHealthy)
                {
                    var corruptBackupPath = CreateRecoveryCopy(databasePath, "corrupt");
                    return DatabaseInitializationResult.Failure(
                        $"The local StoragePilot database failed SQLite integrity validation ({integrity.Result}). No reset or migration was attempted.",
                        corruptBackupPath);
                }

                await using var inspectionConnection = new SqliteConnection(connectionString);
                await inspectionConnection.OpenAsync(ct).ConfigureAwait(false);
                var hasHistory = await TableExistsAsync(inspectionConnection, HistoryTable, ct).ConfigureAwait(false);
                var hasAnyStoragePilotTable = false;
                // Finding any one known table is enough to treat the file as StoragePilot data;
                // the loop stops at the first hit.
                foreach (var legacyTable in LegacySchema.Keys)
                {
                    if (await TableExistsAsync(inspectionConnection, legacyTable, ct).ConfigureAwait(false))
                    {
                        hasAnyStoragePilotTable = true;
                        break;
                    }
                }

                // Only files with known tables and no history table are baselined. Files with
                // history, or with neither, go straight to EF migrations.
                if (!hasHistory && hasAnyStoragePilotTable)
                {
                    var schemaError = await ValidateLegacySchemaAsync(inspectionConnection, ct).ConfigureAwait(false);
                    if (schemaError is not null)
                    {
                        var unexpectedBackupPath = CreateRecoveryCopy(databasePath, "unexpected-schema");
                        return DatabaseInitializationResult.Failure(
                            $"The existing database does not match the supported pre-migration schema: {schemaError}. It was preserved unchanged.",
                            unexpectedBackupPath);
                    }

                    // Released before the backup and the baseline open their own connections.
                    await inspectionConnection.CloseAsync().ConfigureAwait(false);
                    // Captures the state before any baseline write. Because `backupPath` is now
                    // set, the pre-migration backup below is skipped, so a run makes at most one
                    // backup.
                    backupPath = CreateBackup(connectionString, databasePath, "pre-baseline");
                    await BaselineLegacyDatabaseAsync(connectionString, ct).ConfigureAwait(false);
                    legacyBaselined = true;
                }
            }

            // After a baseline, the baseline migration id is already in history, so EF counts only
            // later migrations as pending.
            var pendingMigrations = (await db.Database.GetPendingMigrationsAsync(ct).ConfigureAwait(false)).ToArray();
            if (pendingMigrations.Length > 0)
            {
                if (databaseExisted && backupPath is null)
                    backupPath = CreateBackup(connectionString, databasePath, "pre-migration");

                // Any exception from migration falls to the outer catch and becomes a Failure
                // result; the backup made above stays on disk.
                await db.Database.MigrateAsync(ct).ConfigureAwait(false);
            }

            // Runs on every path, including when nothing was migrated, so even an unchanged
            // database must pass this check to succeed.
            var postMigrationIntegrity = await RunQuickCheckAsync(connectionString, ct).ConfigureAwait(false);
            if (!postMigrationIntegrity.IsHealthy)
            {
                var recoveryBackupPath = CreateRecoveryCopy(databasePath, "post-migration-integrity");
                return DatabaseInitializationResult.Failure(
                    $"Database migration completed but the post-migration integrity check failed ({postMigrationIntegrity.Result}). The database was preserved for recovery.",
                    recoveryBackupPath);
            }

            // Reached only after a healthy database, so pruning never runs while a failure is
            // being reported.
            PruneOldBackups(databaseDirectory, databasePath);

            var appliedMigrations = (await db.Database.GetAppliedMigrationsAsync(ct).ConfigureAwait(false)).ToArray();
            string message;
            // Baselining takes precedence in the message even when later migrations were also
            // applied in the same run.
            if (legacyBaselined)
                message = "Existing StoragePilot data was validated, backed up, and enrolled into the versioned migration lifecycle.";
            else if (pendingMigrations.Length > 0)
                message = $"StoragePilot database upgraded successfully ({pendingMigrations.Length} migration(s) applied).";
            else
                message = "StoragePilot database schema is current.";

            return DatabaseInitializationResult.Success(message, appliedMigrations, legacyBaselined, backupPath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being cached, so a later call can
            // try again.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including one from `CreateBackup`, becomes a cached Failure
            // without a backup path.
            return DatabaseInitializationResult.Failure($"StoragePilot database initialization failed safely: {ex.Message}");
        }
    }

    /// <summary>
    /// The scalar is only the first row of `quick_check`, which is the literal `ok` when healthy.
    /// An open or query failure raised as `SqliteException` counts as unhealthy rather than
    /// throwing.
    /// </summary>
    private static async Task<(bool IsHealthy, string Result)> RunQuickCheckAsync(string connectionString, CancellationToken ct)
    {
        try
        {
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA quick_check;";
            var result = Convert.ToString(await command.ExecuteScalarAsync(ct).ConfigureAwait(false)) ?? string.Empty;
            // An empty result is reported as "no result" so the failure message never contains an
            // empty reason.
            return (string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase), string.IsNullOrWhiteSpace(result) ? "no result" : result);
        }
        catch (SqliteException ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Matches only `type = 'table'`, so a view with the same name does not count, and the name is
    /// bound as a parameter.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string tableName, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", tableName);
        var result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return result is not null;
    }

    /// <summary>
    /// Each key is a table expected in a pre-migration database, and its array lists the columns
    /// that table must have. Extra tables or columns are not checked.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> LegacySchema = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["AuditLedger"] = ["SequenceNumber", "Timestamp", "EventType", "TargetPath", "Details", "PreviousHash", "EntryHash"],
        ["CleanupSessions"] = ["Id", "Timestamp", "TotalItemsSelected", "TotalBytesRecovered", "SuccessfulCount", "SkippedCount", "LockedCount", "PermissionDeniedCount", "FailedCount", "IntegrityHash"],
        ["CleanupItems"] = ["Id", "CleanupSessionId", "Path", "DisplayName", "Category", "SizeBytes", "RiskLevel", "Status", "ErrorMessage", "Quarantined", "QuarantinePath", "IntegrityHash"],
        ["LicenseRecords"] = ["Id", "LicenseKey", "State", "ActivatedAt", "ExpiresAt"],
        ["QuarantineRecords"] = ["Id", "OriginalPath", "QuarantinePath", "SizeBytes", "Sha256Checksum", "IsEncrypted", "IsDirectoryArchive", "State", "QuarantinedAt", "ExpiresAt", "Category", "CanRestore"],
        ["ScanSessions"] = ["Id", "Timestamp", "TotalUsedBytes", "TotalFreeBytes"],
        ["DriveInfos"] = ["Id", "ScanSessionId", "Name", "VolumeLabel", "TotalSizeBytes", "FreeSpaceBytes", "DriveFormat", "IsSystemDrive"],
        ["UserSettings"] = ["Key", "ValueJson", "UpdatedAt"]
    };

    /// <summary>
    /// `AuditLedger` may be absent because the baseline creates it.
    /// </summary>
    private static readonly HashSet<string> OptionalLegacyTables = new(StringComparer.Ordinal)
    {
        "AuditLedger"
    };

    /// <summary>
    /// These `QuarantineRecords` columns may be absent because the baseline adds them with
    /// defaults.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HashSet<string>> OptionalLegacyColumns = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
    {
        ["QuarantineRecords"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Sha256Checksum",
            "IsEncrypted",
            "IsDirectoryArchive",
            "State"
        }
    };

    /// <summary>
    /// Returns null when the schema is acceptable, otherwise a description of the first missing
    /// table or column found.
    /// </summary>
    private static async Task<string?> ValidateLegacySchemaAsync(SqliteConnection connection, CancellationToken ct)
    {
        foreach (var (table, requiredColumns) in LegacySchema)
        {
            if (!await TableExistsAsync(connection, table, ct).ConfigureAwait(false))
            {
                if (OptionalLegacyTables.Contains(table))
                    continue;

                return $"required table '{table}' is missing";
            }

            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var pragma = connection.CreateCommand())
            {
                // The table name comes only from `LegacySchema` keys and is quoted as an
                // identifier.
                pragma.CommandText = $"PRAGMA table_info(\"{table}\");";
                await using var reader = await pragma.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    columns.Add(reader.GetString(1));
            }

            foreach (var requiredColumn in requiredColumns)
            {
                if (!columns.Contains(requiredColumn))
                {
                    if (!OptionalLegacyColumns.TryGetValue(table, out var optionalColumns) || !optionalColumns.Contains(requiredColumn))
                        return $"table '{table}' is missing column '{requiredColumn}'";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// All steps share one transaction. If any statement fails, the uncommitted transaction is
    /// disposed and the database keeps its prior schema, with the earlier backup still available.
    /// </summary>
    private static async Task BaselineLegacyDatabaseAsync(string connectionString, CancellationToken ct)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // `IF NOT EXISTS` leaves an existing `AuditLedger` and its rows as they are.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS "AuditLedger" (
                    "SequenceNumber" INTEGER NOT NULL CONSTRAINT "PK_AuditLedger" PRIMARY KEY AUTOINCREMENT,
                    "Timestamp" TEXT NOT NULL,
                    "EventType" TEXT NOT NULL,
                    "TargetPath" TEXT NOT NULL,
                    "Details" TEXT NOT NULL,
                    "PreviousHash" TEXT NOT NULL,
                    "EntryHash" TEXT NOT NULL
                );
                """;
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Read inside the transaction so only columns that are really missing get added.
        var quarantineColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = "PRAGMA table_info(\"QuarantineRecords\");";
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                quarantineColumns.Add(reader.GetString(1));
        }

        // SQLite needs a default to add a NOT NULL column. Existing rows take these values, so
        // every pre-existing quarantine record ends up with `IsEncrypted` set to 1 and `State` set
        // to 0.
        var additiveColumns = new[]
        {
            ("Sha256Checksum", "\"Sha256Checksum\" TEXT NOT NULL DEFAULT ''"),
            ("IsEncrypted", "\"IsEncrypted\" INTEGER NOT NULL DEFAULT 1"),
            ("IsDirectoryArchive", "\"IsDirectoryArchive\" INTEGER NOT NULL DEFAULT 0"),
            ("State", "\"State\" INTEGER NOT NULL DEFAULT 0")
        };

        foreach (var (columnName, columnSql) in additiveColumns)
        {
            // The case-insensitive set means a column present with different casing is not added a
            // second time.
            if (quarantineColumns.Contains(columnName))
                continue;

            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = $"ALTER TABLE \"QuarantineRecords\" ADD COLUMN {columnSql};";
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // Same shape as the history table EF creates for SQLite, so later
            // `GetPendingMigrations` and `MigrateAsync` calls can read it.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" (
                    "MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY,
                    "ProductVersion" TEXT NOT NULL
                );
                """;
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // `OR IGNORE` keeps a second baseline attempt from failing if the row is already
            // there.
            command.CommandText = """
                INSERT OR IGNORE INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
                VALUES ($migration, $version);
                """;
            command.Parameters.AddWithValue("$migration", StoragePilotDbContext.InitialLegacyBaselineMigrationId);
            command.Parameters.AddWithValue("$version", EfProductVersion);
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The database switches to migration-managed state only when this commit succeeds.
        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Exceptions are not caught here; they reach `InitializeCoreAsync` and stop the run before any
    /// baseline or migration write.
    /// </summary>
    private static string CreateBackup(string connectionString, string databasePath, string reason)
    {
        var directory = Path.GetDirectoryName(databasePath)!;
        var file = Path.GetFileNameWithoutExtension(databasePath);
        var extension = Path.GetExtension(databasePath);
        // For `app.db` and reason `pre-baseline`, the name is `app.<UTC timestamp to
        // ms>.pre-baseline.backup.db`, which matches the pruning pattern `app.*.backup.db`.
        var backupPath = Path.Combine(
            directory,
            $"{file}.{DateTime.UtcNow:yyyyMMddHHmmssfff}.{reason}.backup{extension}");

        using var source = new SqliteConnection(connectionString);
        // `ReadWriteCreate` lets SQLite create the new backup file.
        using var destination = new SqliteConnection("Data Source=" + backupPath + ";Mode=ReadWriteCreate");
        source.Open();
        destination.Open();
        // SQLite's online backup copies the live database page by page, including content still in
        // the WAL file.
        source.BackupDatabase(destination);
        return backupPath;
    }

    /// <summary>
    /// Used only on failure paths. It copies raw files because the database may be unreadable
    /// through SQLite, and it returns the folder path or null.
    /// </summary>
    private static string? CreateRecoveryCopy(string databasePath, string reason)
    {
        try
        {
            if (!File.Exists(databasePath))
                return null;

            var directory = Path.GetDirectoryName(databasePath)!;
            // Each recovery gets its own folder with a timestamp and reason, so repeated failures
            // never overwrite earlier copies.
            var recoveryDirectory = Path.Combine(directory, "DatabaseRecovery", $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{reason}");
            Directory.CreateDirectory(recoveryDirectory);

            // The `-wal` and `-shm` sidecars are copied too, because uncheckpointed changes live
            // in the WAL file.
            foreach (var sourcePath in new[] { databasePath, databasePath + "-wal", databasePath + "-shm" })
            {
                if (!File.Exists(sourcePath))
                    continue;

                var destinationPath = Path.Combine(recoveryDirectory, Path.GetFileName(sourcePath));
                File.Copy(sourcePath, destinationPath, overwrite: false);
            }

            return recoveryDirectory;
        }
        catch
        {
            // Preserve the original failure. A broken backup must not trigger data deletion.
            return null;
        }
    }

    /// <summary>
    /// Searches only the top directory, so recovery copies under `DatabaseRecovery` are never
    /// pruned. Backups of every reason share one retention pool ordered by creation time; with 7
    /// backups the 2 oldest are deleted.
    /// </summary>
    private static void PruneOldBackups(string directory, string databasePath)
    {
        try
        {
            var file = Path.GetFileNameWithoutExtension(databasePath);
            var extension = Path.GetExtension(databasePath);
            var oldBackups = Directory
                .EnumerateFiles(directory, file + ".*.backup" + extension, SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.CreationTimeUtc)
                .Skip(BackupRetentionCount)
                .ToArray();

            foreach (var backup in oldBackups)
            {
                try { backup.Delete(); }
                catch { /* Retention cleanup is best-effort only. */ }
            }
        }
        catch
        {
            // Backup retention must never affect application startup.
        }
    }
}
