/*
 * Moves files and directories into an encrypted recovery vault under the user's local application
 * data, and restores or purges them later. QuarantineFileAsync revalidates the target and streams
 * it through Spq2EncryptingStream into a staging file; directories are first packed into a ZIP. It
 * renames that file into the vault, records it in the database as Pending, deletes the original,
 * and only then marks the record Active and restorable. RestoreAsync decrypts with
 * DecryptSpq2ToFile into a staging path, checks the SHA-256 of the plaintext against the record,
 * and renames the result into place only if the destination is still free. All encryption shares
 * one 32-byte master key, kept DPAPI-protected for the current user and cached per instance, while
 * RecoverInterruptedOperationsAsync reconciles record states with the disk after a crash.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Infrastructure.Data;

namespace StoragePilot.Infrastructure.Services
{
    /// <summary>
    /// SPQ2 Recovery Vault with chunk-level authenticated encryption and bounded streaming.
    ///
    /// The current format encrypts files and directory archives in 1 MiB chunks using AES-GCM.
    /// File and directory encryption never materializes the whole payload in memory. SPQ1 restore is
    /// retained for old local records, but new encryption always writes the stronger SPQ2 format.
    ///
    /// Directory encryption uses a bounded-memory streaming ZIP writer. Archives containing reparse
    /// points are rejected, which prevents junction-following, self-inclusion and traversal loops.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class QuarantineService : IQuarantineService
    {
        /// <summary>
        /// 32 bytes selects AES-256. A key file that unprotects to any other length is rejected
        /// rather than used.
        /// </summary>
        private const int MasterKeySizeBytes = 32;
        /// <summary>
        /// The 8-byte random prefix and a 4-byte chunk index together make the 12-byte AES-GCM
        /// nonce for each chunk.
        /// </summary>
        private const int NoncePrefixSizeBytes = 8;
        private const int NonceSizeBytes = 12;
        /// <summary>
        /// A full 16-byte GCM tag follows each chunk's ciphertext in SPQ2 and sits in the fixed
        /// header in SPQ1.
        /// </summary>
        private const int TagSizeBytes = 16;
        /// <summary>
        /// This size is written into every new SPQ2 header, and readers take the size from the
        /// header. Changing it keeps existing archives readable as long as it stays within the
        /// bounds below.
        /// </summary>
        private const int CurrentChunkSizeBytes = 1024 * 1024;
        /// <summary>
        /// These bounds are applied both by the encrypting stream constructor and by the reader to
        /// the header value, which caps each rented chunk buffer at 4 MiB whatever a header claims.
        /// </summary>
        private const int MinimumChunkSizeBytes = 64 * 1024;
        private const int MaximumChunkSizeBytes = 4 * 1024 * 1024;
        private const int CopyBufferSizeBytes = 128 * 1024;

        /// <summary>
        /// Four-byte magics begin every vault file. The SPQ2 magic is also the first field of each
        /// chunk's authenticated data.
        /// </summary>
        private static readonly byte[] LegacyMagicBytes = "SPQ1"u8.ToArray();
        private static readonly byte[] CurrentMagicBytes = "SPQ2"u8.ToArray();
        /// <summary>
        /// These bytes are passed to DPAPI as extra entropy on both Protect and Unprotect. Changing
        /// them makes an existing vault.key unreadable, and with it every archive.
        /// </summary>
        private static readonly byte[] KeyEntropy = "StoragePilot-Vault-Entropy-v1"u8.ToArray();

        /// <summary>
        /// Result of ReadVaultFormat, which classifies a file by its first four bytes. Unknown
        /// covers short files and any other magic.
        /// </summary>
        private enum VaultFormat
        {
            Unknown = 0,
            Spq1 = 1,
            Spq2 = 2
        }

        /// <summary>
        /// A fresh DbContext is created per operation and disposed at its end, so no tracked
        /// entities are shared between calls.
        /// </summary>
        private readonly IDbContextFactory<StoragePilotDbContext> _contextFactory;
        /// <summary>
        /// Consulted twice per quarantine: before anything is read, and again just before the
        /// original is deleted.
        /// </summary>
        private readonly ISafetyEngine _safetyEngine;
        private readonly string _quarantineDir;
        private readonly string _keysDir;
        private readonly string _keyFilePath;
        /// <summary>
        /// _keyLock guards _cachedMasterKey so concurrent callers load or create the key once per
        /// instance. The cached array is handed out by reference, so callers must not zero or
        /// modify it.
        /// </summary>
        private readonly object _keyLock = new();
        private byte[]? _cachedMasterKey;

        /// <summary>Physical vault directory. This path must never contain user data.</summary>
        public string QuarantineDirectory => _quarantineDir;

        /// <summary>
        /// Every path is derived from the local application data folder. Both the vault and key
        /// directories are created eagerly, so later staging writes and key creation can assume
        /// they exist.
        /// </summary>
        public QuarantineService(IDbContextFactory<StoragePilotDbContext> contextFactory, ISafetyEngine safetyEngine)
        {
            _contextFactory = contextFactory;
            _safetyEngine = safetyEngine;

            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoragePilot");
            _quarantineDir = Path.Combine(appDataDir, "Quarantine");
            _keysDir = Path.Combine(appDataDir, "Security");
            _keyFilePath = Path.Combine(_keysDir, "vault.key");

            Directory.CreateDirectory(_quarantineDir);
            Directory.CreateDirectory(_keysDir);
        }

        /// <summary>
        /// Returns the cached key if there is one; otherwise it unprotects vault.key, and if that
        /// file is absent it generates and persists a new key. All three paths run under _keyLock.
        /// A key file that exists but cannot be read, unprotected, or has the wrong length surfaces
        /// as InvalidOperationException and is left untouched on disk.
        /// </summary>
        private byte[] GetOrCreateMasterKey()
        {
            lock (_keyLock)
            {
                if (_cachedMasterKey != null)
                {
                    return _cachedMasterKey;
                }

                if (File.Exists(_keyFilePath))
                {
                    try
                    {
                        byte[] protectedData = File.ReadAllBytes(_keyFilePath);
                        // CurrentUser scope ties the key to this Windows account, so another
                        // account on the same machine cannot unprotect it.
                        byte[] key = ProtectedData.Unprotect(protectedData, KeyEntropy, DataProtectionScope.CurrentUser);
                        if (key.Length != MasterKeySizeBytes)
                        {
                            // The wrong-length buffer is wiped before throwing. The
                            // CryptographicException is then caught by the filter below and
                            // rethrown as InvalidOperationException.
                            CryptographicOperations.ZeroMemory(key);
                            throw new CryptographicException("Recovery Vault key has an invalid length.");
                        }

                        _cachedMasterKey = key;
                        return _cachedMasterKey;
                    }
                    catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
                    {
                        // IMPORTANT: never overwrite an existing key file because this device may
                        // temporarily be unable to unlock it. Replacing the file can make every
                        // existing .spq backup permanently unreadable.
                        throw new InvalidOperationException(
                            "Recovery Vault key could not be unlocked. The existing key was preserved and no new key was generated.",
                            ex);
                    }
                }

                // Generate a new key only when there is no recoverable key material. A unique temp
                // file avoids cross-process races; the first atomic Move wins.
                byte[] newKey = new byte[MasterKeySizeBytes];
                RandomNumberGenerator.Fill(newKey);
                // Only the DPAPI-protected form ever reaches disk; the raw key stays in memory.
                byte[] protectedNewKey = ProtectedData.Protect(newKey, KeyEntropy, DataProtectionScope.CurrentUser);
                string tempPath = Path.Combine(_keysDir, $"vault.{Guid.NewGuid():N}.key.tmp");

                try
                {
                    File.WriteAllBytes(tempPath, protectedNewKey);
                    // If another process has already moved its key into place, this Move throws
                    // IOException and this call fails. A later call then reads the winning key
                    // from disk, rather than caching a key that differs from the stored one.
                    File.Move(tempPath, _keyFilePath, overwrite: false);
                }
                catch
                {
                    // The unused key is wiped before rethrowing so it does not linger in memory.
                    CryptographicOperations.ZeroMemory(newKey);
                    throw;
                }
                finally
                {
                    // This also runs on success, but after a successful Move the temp path no
                    // longer exists. Only a failed write or move leaves something to delete.
                    if (File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { /* ignored */ }
                    }
                }

                _cachedMasterKey = newKey;
                return _cachedMasterKey;
            }
        }

        /// <summary>
        /// The method works in two phases. The vault file and a Pending record with CanRestore
        /// false are committed before the original is deleted, and the record becomes Active and
        /// restorable only after deletion. If the call fails before the record is saved, the
        /// renamed vault file is removed. If it fails after, both the vault file and the record are
        /// kept, and the Pending state is left for RecoverInterruptedOperationsAsync to settle.
        /// </summary>
        public async Task<QuarantineItem> QuarantineFileAsync(string originalPath, string category, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(originalPath)) throw new ArgumentException("Path cannot be empty.", nameof(originalPath));

            ct.ThrowIfCancellationRequested();
            // Directory.Exists is checked first, so a path that is a directory always takes the
            // archive branch. A path that is neither raises FileNotFoundException.
            bool isDirectory = Directory.Exists(originalPath);
            if (!isDirectory && !File.Exists(originalPath))
                throw new FileNotFoundException("Cannot quarantine missing item.", originalPath);

            // TOCTOU barrier: never quarantine an item merely because it was eligible during a scan.
            // Revalidate against the SafetyEngine immediately before opening/archiving it.
            if (!_safetyEngine.RevalidateBeforeAction(originalPath, out var preQuarantineReason))
                throw new InvalidOperationException($"Quarantine refused unsafe target: {preQuarantineReason}");

            // One GUID names the staging file, the vault file and the database record. Restore
            // later reuses the record id for its temporary ZIP name.
            string id = Guid.NewGuid().ToString();
            string tempStagingPath = Path.Combine(_quarantineDir, $"{id}.spq.tmp");
            string vaultPath = Path.Combine(_quarantineDir, $"{id}.spq");
            // The key is loaded before any write, so a key that cannot be unlocked fails the call
            // before anything is staged.
            byte[] masterKey = GetOrCreateMasterKey();

            // These flags tell the catch block how far the operation got, and therefore whether
            // the vault file has become an orphan.
            bool fileCommitted = false;
            bool recordCommitted = false;
            try
            {
                VaultWriteResult vaultResult;
                if (isDirectory)
                {
                    // Encryption is synchronous I/O, so it runs on the thread pool. The token
                    // given to Task.Run only prevents the start; the token passed inside stops the
                    // copy loop.
                    vaultResult = await Task.Run(() => EncryptDirectoryToSpq2(originalPath, tempStagingPath, masterKey, ct), ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Size and last-write time are captured before reading, so a change made to
                    // the file while it is being encrypted can be detected afterwards.
                    FileInfo sourceBeforeEncryption = new(originalPath);
                    long expectedSourceSize = sourceBeforeEncryption.Length;
                    DateTime expectedSourceWriteUtc = sourceBeforeEncryption.LastWriteTimeUtc;

                    vaultResult = await Task.Run(() => EncryptFileToSpq2(originalPath, tempStagingPath, masterKey, ct), ct)
                        .ConfigureAwait(false);

                    FileInfo sourceAfterEncryption = new(originalPath);
                    sourceAfterEncryption.Refresh();
                    // A missing file, a different length or a different timestamp all abort. The
                    // staged archive is then removed by the finally block and the original stays
                    // in place.
                    if (!sourceAfterEncryption.Exists
                        || sourceAfterEncryption.Length != expectedSourceSize
                        || sourceAfterEncryption.LastWriteTimeUtc != expectedSourceWriteUtc)
                    {
                        throw new IOException("Source file changed while it was being quarantined. The original was preserved.");
                    }
                }

                // This is the last cancellation point before anything becomes visible in the vault
                // directory.
                ct.ThrowIfCancellationRequested();
                // With overwrite false, an existing .spq is never replaced; a name clash throws
                // instead.
                File.Move(tempStagingPath, vaultPath, overwrite: false);
                fileCommitted = true;

                // SizeBytes is the plaintext source size, not the size of the encrypted .spq on
                // disk. For a directory it is the sum of its file lengths.
                var item = new QuarantineItem
                {
                    Id = id,
                    OriginalPath = originalPath,
                    QuarantinePath = vaultPath,
                    SizeBytes = vaultResult.ReportedSizeBytes,
                    Sha256Checksum = vaultResult.ChecksumHex,
                    IsEncrypted = true,
                    IsDirectoryArchive = isDirectory,
                    State = QuarantineState.Pending,
                    QuarantinedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.AddDays(RecoveryVaultPolicy.DefaultRetentionDays),
                    Category = category,

                    // IMPORTANT: commit the recovery record before deleting the original.
                    CanRestore = false
                };

                await using (var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
                {
                    // Creates the schema on first use. Each public method repeats this, so any of
                    // them can be the first call.
                    await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);

                    var entity = new QuarantineRecordEntity
                    {
                        Id = item.Id,
                        OriginalPath = item.OriginalPath,
                        QuarantinePath = item.QuarantinePath,
                        SizeBytes = item.SizeBytes,
                        Sha256Checksum = item.Sha256Checksum,
                        IsEncrypted = item.IsEncrypted,
                        IsDirectoryArchive = item.IsDirectoryArchive,
                        State = item.State,
                        QuarantinedAt = item.QuarantinedAt,
                        ExpiresAt = item.ExpiresAt,
                        Category = item.Category,
                        CanRestore = item.CanRestore
                    };

                    db.QuarantineRecords.Add(entity);
                    // After this save a record references the vault file, so the catch block no
                    // longer deletes it.
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                    recordCommitted = true;

                    // Last instant between the UI decision and destructive action. If the scan ages
                    // or a concurrent writer changed the path, keep the original and recovery record.
                    ct.ThrowIfCancellationRequested();
                    if (!_safetyEngine.RevalidateBeforeAction(originalPath, out var preDeleteReason))
                        throw new InvalidOperationException($"Original target changed before removal; delete was prevented: {preDeleteReason}");

                    if (isDirectory)
                    {
                        // The tree is scanned again for links just before the recursive delete.
                        // Content reached through a link added after archiving, and therefore
                        // absent from the archive, is never deleted. The scan also reports true on
                        // any access error.
                        bool containsLinks = await Task.Run(() => ContainsReparsePointInTree(originalPath, ct), ct)
                            .ConfigureAwait(false);
                        if (containsLinks)
                        {
                            throw new InvalidOperationException("Original directory changed before removal; delete was prevented.");
                        }

                        await Task.Run(() => Directory.Delete(originalPath, true)).ConfigureAwait(false);
                    }
                    else
                    {
                        await Task.Run(() => File.Delete(originalPath)).ConfigureAwait(false);
                    }

                    entity.State = QuarantineState.Active;
                    entity.CanRestore = true;
                    // CancellationToken.None is used because the original is already gone.
                    // Cancelling here would leave a restorable backup recorded as Pending with
                    // CanRestore false.
                    await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);

                    item.State = QuarantineState.Active;
                    item.CanRestore = true;
                    return item;
                }
            }
            catch
            {
                // Only an orphaned vault file is removed: one renamed into place that never got a
                // record. Once the record exists the file is kept, because it may be the only copy
                // of the data.
                if (!recordCommitted && fileCommitted && File.Exists(vaultPath))
                {
                    try { File.Delete(vaultPath); } catch { /* ignored */ }
                }
                throw;
            }
            finally
            {
                // Removes the staging file whenever the rename did not happen, including after a
                // failure or cancellation during encryption.
                if (File.Exists(tempStagingPath))
                {
                    try { File.Delete(tempStagingPath); } catch { /* ignored */ }
                }
            }
        }

        /// <summary>
        /// First deletes this service's own temporary files older than 15 minutes from the vault
        /// directory. It then walks every record and settles states left by an interrupted
        /// quarantine.
        /// </summary>
        public async Task RecoverInterruptedOperationsAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Only remove stale temporary files created by this service. Never enumerate arbitrary paths.
            if (Directory.Exists(_quarantineDir))
            {
                // The 15-minute age leaves recent temp files alone, because they may belong to an
                // operation still running in this or another process.
                DateTime cutoff = DateTime.UtcNow.AddMinutes(-15);
                foreach (string pattern in new[] { "*.spq.tmp", "*.restore.tmp" })
                {
                    foreach (string path in Directory.EnumerateFiles(_quarantineDir, pattern, SearchOption.TopDirectoryOnly))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            if (File.GetLastWriteTimeUtc(path) < cutoff)
                            {
                                File.Delete(path);
                            }
                        }
                        catch { /* locked or disappeared; retry on next startup */ }
                    }
                }
            }

            await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
            var records = await db.QuarantineRecords.ToListAsync(ct).ConfigureAwait(false);
            foreach (var record in records)
            {
                ct.ThrowIfCancellationRequested();
                bool backupExists = File.Exists(record.QuarantinePath);
                bool originalExists = File.Exists(record.OriginalPath) || Directory.Exists(record.OriginalPath);

                // A record whose backup is missing can never be restored, whatever stage it
                // reached, so it becomes Corrupted.
                if (!backupExists && (record.State == QuarantineState.Pending || record.State == QuarantineState.Active))
                {
                    record.State = QuarantineState.Corrupted;
                    record.CanRestore = false;
                }
                else if (record.State == QuarantineState.Pending && backupExists && !originalExists)
                {
                    // Pending with the backup present and the original gone means the interruption
                    // fell between deletion and the final update. The item is promoted exactly as
                    // QuarantineFileAsync would have done. Pending with the original still present
                    // is left unchanged.
                    record.State = QuarantineState.Active;
                    record.CanRestore = true;
                }
            }

            // All changes are written in one save. Records in other states, such as Restored or
            // Restoring, are left as they are.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true when the item is, or becomes, restored. Returns false when no record
        /// exists, when the record is not Active and restorable, or when the restore is declined.
        /// Exceptions are recorded on the record and rethrown. A record already Restored returns
        /// true again without doing any work.
        /// </summary>
        public async Task<bool> RestoreAsync(string quarantineItemId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
            var record = await db.QuarantineRecords.FirstOrDefaultAsync(r => r.Id == quarantineItemId, ct).ConfigureAwait(false);
            if (record == null) return false;
            if (record.State == QuarantineState.Restored) return true;
            if (record.State != QuarantineState.Active)
                return false;
            if (!record.CanRestore)
                return false;
            if (!File.Exists(record.QuarantinePath))
                throw new FileNotFoundException("Encrypted recovery archive is missing.", record.QuarantinePath);

            // Restoring is saved before any decryption, so a second call made after this save sees
            // a non-Active record and returns false instead of restoring twice.
            record.State = QuarantineState.Restoring;
            record.CanRestore = false;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            try
            {
                byte[] masterKey = GetOrCreateMasterKey();
                // RestoreSpq2 returns false for a checksum mismatch or an occupied destination. It
                // throws for format, authentication or I/O errors.
                bool decryptSucceeded = await Task.Run(
                    () => RestoreSpq2(record, masterKey, ct),
                    ct).ConfigureAwait(false);
                if (!decryptSucceeded)
                {
                    // A file or folder now at the original path is a conflict: the verified backup stays restorable.
                    bool destinationOccupied = File.Exists(record.OriginalPath) || Directory.Exists(record.OriginalPath);
                    // Otherwise the false came from a checksum mismatch, so the record is marked
                    // Corrupted and no longer offered for restore.
                    record.State = destinationOccupied ? QuarantineState.Active : QuarantineState.Corrupted;
                    record.CanRestore = destinationOccupied;
                    await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
                    return false;
                }

                // The record is saved as Restored before the backup is deleted. A crash between
                // the two leaves an extra file, never a restorable record without its archive.
                record.State = QuarantineState.Restored;
                record.CanRestore = false;
                await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);

                if (File.Exists(record.QuarantinePath))
                {
                    try { File.Delete(record.QuarantinePath); } catch { /* backup retained */ }
                }

                return true;
            }
            catch (Exception ex)
            {
                // A cancelled restore, or one whose destination was taken before the move, leaves the backup intact.
                bool backupIntact = ex is OperationCanceledException
                    || (ex is IOException && (File.Exists(record.OriginalPath) || Directory.Exists(record.OriginalPath)));
                // Any other exception, such as a GCM tag mismatch or an invalid header, marks the
                // record Corrupted. The save uses CancellationToken.None so a cancelled call still
                // records its outcome before rethrowing.
                record.State = backupIntact ? QuarantineState.Active : QuarantineState.Corrupted;
                record.CanRestore = backupIntact;
                await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Streams the source through Spq2EncryptingStream in 128 KiB reads, so memory stays at one
        /// copy buffer plus two chunk buffers whatever the file size. Returns the source length and
        /// the SHA-256 of the plaintext, as computed by the stream.
        /// </summary>
        private static VaultWriteResult EncryptFileToSpq2(
            string sourcePath,
            string outputPath,
            byte[] masterKey,
            CancellationToken ct)
        {
            using FileStream input = new(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                CopyBufferSizeBytes,
                FileOptions.SequentialScan);

            using FileStream output = new(
                outputPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                CopyBufferSizeBytes,
                FileOptions.SequentialScan);

            using Spq2EncryptingStream encrypting = new(output, masterKey, CurrentChunkSizeBytes);
            byte[] buffer = ArrayPool<byte>.Shared.Rent(CopyBufferSizeBytes);
            try
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    encrypting.Write(buffer, 0, read);
                }

                // Complete writes the last partial chunk and the terminator. A 2.5 MiB file
                // becomes chunks 0 and 1 of 1,048,576 bytes, chunk 2 of 524,288 bytes and an empty
                // chunk 3. That gives 16 + 2,621,440 + 4 × 20 = 2,621,536 bytes on disk.
                encrypting.Complete();
                // Flush(true) forces the bytes to disk before the caller renames the staging file
                // and deletes the original.
                output.Flush(true);
                return new VaultWriteResult(input.Length, encrypting.ChecksumHex);
            }
            finally
            {
                // The pooled buffer held plaintext, so it is wiped before returning to the shared
                // pool, where other code may rent it.
                CryptographicOperations.ZeroMemory(buffer);
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack and writes each entry into a ZIP that
        /// is encrypted chunk by chunk as it is produced, so the archive never exists as plaintext
        /// on disk. The checksum covers the ZIP bytes, not the individual files. That is why
        /// restore verifies the decrypted archive before extracting it.
        /// </summary>
        private static VaultWriteResult EncryptDirectoryToSpq2(
            string rootPath,
            string outputPath,
            byte[] masterKey,
            CancellationToken ct)
        {
            // The root itself is checked here because the loop below inspects only entries beneath
            // it.
            FileAttributes rootAttributes = File.GetAttributes(rootPath);
            if ((rootAttributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Quarantine refused a reparse-point directory.");
            }

            using FileStream output = new(
                outputPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                CopyBufferSizeBytes,
                FileOptions.SequentialScan);

            using Spq2EncryptingStream encrypting = new(output, masterKey, CurrentChunkSizeBytes);
            // leaveOpen keeps the encrypting stream alive after the archive is disposed, because
            // Complete must still run on it. Since that stream reports CanSeek false, ZipArchive
            // writes each entry in a single forward pass.
            using (ZipArchive archive = new(encrypting, ZipArchiveMode.Create, leaveOpen: true))
            {
                Stack<string> directories = new();
                directories.Push(rootPath);
                long sourceBytes = 0;
                byte[] copyBuffer = ArrayPool<byte>.Shared.Rent(CopyBufferSizeBytes);

                try
                {
                    while (directories.Count > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        string currentDirectory = directories.Pop();

                        // Entries are enumerated lazily, so the archive reflects the tree as it is
                        // read. Subfolders are visited in the order the stack pops them.
                        foreach (string entryPath in Directory.EnumerateFileSystemEntries(currentDirectory))
                        {
                            ct.ThrowIfCancellationRequested();
                            FileAttributes attributes = File.GetAttributes(entryPath);
                            if ((attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                // Never follow links during backup. This prevents cycles and accidental
                                // archiving/restoring of unrelated locations via junctions.
                                throw new InvalidOperationException("Quarantine refused a directory containing a symbolic link, junction, or mount point.");
                            }

                            // ZIP entry names use forward slashes and are relative to the root, so
                            // the root folder's own name is not stored. Restore recreates that
                            // folder from OriginalPath.
                            string relativePath = Path.GetRelativePath(rootPath, entryPath).Replace('\\', '/');
                            if ((attributes & FileAttributes.Directory) != 0)
                            {
                                // Directory entries end in '/' so that empty folders survive;
                                // ExtractArchiveSafely treats a trailing slash as a directory
                                // marker.
                                archive.CreateEntry(relativePath.TrimEnd('/') + "/");
                                directories.Push(entryPath);
                                continue;
                            }

                            FileInfo fileInfo = new(entryPath);
                            // checked turns a total beyond long.MaxValue into an OverflowException
                            // instead of a negative size.
                            sourceBytes = checked(sourceBytes + fileInfo.Length);
                            ZipArchiveEntry archiveEntry = archive.CreateEntry(relativePath, CompressionLevel.Fastest);
                            using FileStream input = new(
                                entryPath,
                                FileMode.Open,
                                FileAccess.Read,
                                FileShare.Read,
                                CopyBufferSizeBytes,
                                FileOptions.SequentialScan);
                            using Stream entryStream = archiveEntry.Open();

                            int read;
                            while ((read = input.Read(copyBuffer, 0, copyBuffer.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                entryStream.Write(copyBuffer, 0, read);
                            }
                        }
                    }

                    // Disposing the archive writes the ZIP central directory into the encrypting
                    // stream. This must happen before Complete, after which writes are refused.
                    // The outer using disposes the archive again, and that second dispose does
                    // nothing.
                    archive.Dispose();
                    encrypting.Complete();
                    output.Flush(true);
                    return new VaultWriteResult(sourceBytes, encrypting.ChecksumHex);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(copyBuffer);
                    ArrayPool<byte>.Shared.Return(copyBuffer);
                }
            }
        }

        /// <summary>
        /// Both branches decrypt to a staging location, verify the checksum, confirm that nothing
        /// occupies OriginalPath, then rename into place. Every decline returns false, and the
        /// finally blocks remove staging files, so nothing is written at OriginalPath unless the
        /// final rename succeeds.
        /// </summary>
        private bool RestoreSpq2(QuarantineRecordEntity record, byte[] masterKey, CancellationToken ct)
        {
            if (record.IsDirectoryArchive)
            {
                // The decrypted ZIP goes into the vault directory under the record id. Extraction
                // targets a sibling of OriginalPath, so the final Directory.Move is a rename
                // within the same parent.
                string tempZip = Path.Combine(_quarantineDir, record.Id + ".restore.tmp");
                string stagingDirectory = record.OriginalPath + $".storagepilot-restore-{Guid.NewGuid():N}";
                try
                {
                    string actualChecksum = DecryptSpq2ToFile(record.QuarantinePath, tempZip, masterKey, ct);
                    if (!ChecksumMatches(record.Sha256Checksum, actualChecksum))
                    {
                        return false;
                    }

                    // Checked before extracting, so an occupied destination costs no extraction
                    // work.
                    if (File.Exists(record.OriginalPath) || Directory.Exists(record.OriginalPath))
                    {
                        return false;
                    }

                    // Never extract over an existing tree. Extract a sibling staging directory,
                    // validate paths manually, then attempt an atomic rename. If another file
                    // appears while staging, the original is preserved and the encrypted backup
                    // remains recoverable rather than compounding damage.
                    ExtractArchiveSafely(tempZip, stagingDirectory, ct);

                    if (File.Exists(record.OriginalPath) || Directory.Exists(record.OriginalPath))
                    {
                        return false;
                    }

                    string? parent = Path.GetDirectoryName(record.OriginalPath);
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // Directory.Move throws IOException if the destination appeared since the
                    // check. RestoreAsync then keeps the record Active, because the destination is
                    // occupied.
                    Directory.Move(stagingDirectory, record.OriginalPath);
                    return true;
                }
                finally
                {
                    if (File.Exists(tempZip))
                    {
                        try { File.Delete(tempZip); } catch { /* ignored */ }
                    }

                    if (Directory.Exists(stagingDirectory))
                    {
                        try { Directory.Delete(stagingDirectory, true); } catch { /* ignored */ }
                    }
                }
            }
            else
            {
                // The parent is created first because the staging file sits beside OriginalPath.
                string? parent = Path.GetDirectoryName(record.OriginalPath);
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // A fresh GUID in the staging name means a leftover file from an earlier attempt
                // never collides with this one.
                string stagingFile = record.OriginalPath + $".storagepilot-restore-{Guid.NewGuid():N}.tmp";
                try
                {
                    string actualChecksum = DecryptSpq2ToFile(record.QuarantinePath, stagingFile, masterKey, ct);
                    if (!ChecksumMatches(record.Sha256Checksum, actualChecksum))
                    {
                        return false;
                    }

                    if (File.Exists(record.OriginalPath) || Directory.Exists(record.OriginalPath))
                    {
                        return false;
                    }

                    // With overwrite false, a file created at OriginalPath after the check makes
                    // the move throw rather than replace it.
                    File.Move(stagingFile, record.OriginalPath, overwrite: false);
                    return true;
                }
                finally
                {
                    if (File.Exists(stagingFile))
                    {
                        try { File.Delete(stagingFile); } catch { /* ignored */ }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a 16-byte header (magic, chunk size, nonce prefix), then chunks of a 4-byte
        /// length, ciphertext and a 16-byte tag, until an authenticated zero-length chunk.
        /// Plaintext is written as each chunk verifies, and the method returns the uppercase hex
        /// SHA-256 of all of it. On failure the output file may hold a verified prefix, which is
        /// why callers always decrypt to a staging path.
        /// </summary>
        private static string DecryptSpq2ToFile(
            string vaultPath,
            string outputPath,
            byte[] masterKey,
            CancellationToken ct)
        {
            using FileStream input = new(
                vaultPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                CopyBufferSizeBytes,
                FileOptions.SequentialScan);
            using FileStream output = new(
                outputPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                CopyBufferSizeBytes,
                FileOptions.SequentialScan);

            Span<byte> header = stackalloc byte[CurrentMagicBytes.Length + 4 + NoncePrefixSizeBytes];
            input.ReadExactly(header);
            if (!header[..CurrentMagicBytes.Length].SequenceEqual(CurrentMagicBytes))
            {
                throw new InvalidDataException("Unsupported Recovery Vault format.");
            }

            int chunkSizeBytes = BinaryPrimitives.ReadInt32LittleEndian(header[CurrentMagicBytes.Length..(CurrentMagicBytes.Length + 4)]);
            // A header value outside 64 KiB to 4 MiB is rejected before any buffer is rented, so a
            // damaged header cannot request a huge allocation.
            if (chunkSizeBytes is < MinimumChunkSizeBytes or > MaximumChunkSizeBytes)
            {
                throw new InvalidDataException("Recovery Vault chunk size is invalid.");
            }

            byte[] noncePrefix = header[(CurrentMagicBytes.Length + 4)..].ToArray();
            // Pooled arrays may be larger than requested. Every use slices to plaintextLength,
            // which the check below keeps within chunkSizeBytes.
            byte[] ciphertext = ArrayPool<byte>.Shared.Rent(chunkSizeBytes);
            byte[] plaintext = ArrayPool<byte>.Shared.Rent(chunkSizeBytes);

            using var aesGcm = new AesGcm(masterKey, TagSizeBytes);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            uint chunkIndex = 0;

            try
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    Span<byte> lengthBytes = stackalloc byte[4];
                    input.ReadExactly(lengthBytes);
                    int plaintextLength = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
                    // A negative length, or one above the header's chunk size, is rejected before
                    // it is used to slice the rented buffers.
                    if (plaintextLength < 0 || plaintextLength > chunkSizeBytes)
                    {
                        throw new InvalidDataException("Recovery Vault chunk length is invalid.");
                    }

                    Span<byte> tag = stackalloc byte[TagSizeBytes];
                    byte[] nonce = BuildNonce(noncePrefix, chunkIndex);
                    // The associated data binds the header fields, the chunk index and the length.
                    // Reordered, duplicated or resized chunks therefore fail their tag check with
                    // a CryptographicException.
                    byte[] aad = BuildAdditionalAuthenticatedData(chunkSizeBytes, noncePrefix, chunkIndex, plaintextLength);

                    // Only the terminator may be empty, because the writer never emits an empty
                    // data chunk. A file cut off at a chunk boundary lacks this marker, so
                    // ReadExactly throws EndOfStreamException instead of returning a short
                    // payload.
                    if (plaintextLength == 0)
                    {
                        input.ReadExactly(tag);
                        aesGcm.Decrypt(nonce, ReadOnlySpan<byte>.Empty, tag, Span<byte>.Empty, aad);

                        // The zero-length authenticated chunk is the final marker.
                        if (input.Position != input.Length)
                        {
                            throw new InvalidDataException("Recovery Vault payload contains trailing data.");
                        }
                        break;
                    }

                    input.ReadExactly(ciphertext.AsSpan(0, plaintextLength));
                    input.ReadExactly(tag);
                    // Decrypt throws on a tag mismatch before anything from this chunk reaches the
                    // hash or the output file.
                    aesGcm.Decrypt(
                        nonce,
                        ciphertext.AsSpan(0, plaintextLength),
                        tag,
                        plaintext.AsSpan(0, plaintextLength),
                        aad);

                    hash.AppendData(plaintext.AsSpan(0, plaintextLength));
                    output.Write(plaintext, 0, plaintextLength);
                    // Wipes this chunk's plaintext from the pooled buffer straight after it is
                    // written.
                    CryptographicOperations.ZeroMemory(plaintext.AsSpan(0, plaintextLength));

                    // An 8-byte random prefix with a 32-bit chunk index permits 2^32 nonces.
                    // Treat wraparound as an invalid archive rather than reusing a GCM nonce.
                    if (chunkIndex == uint.MaxValue)
                    {
                        throw new InvalidDataException("Recovery Vault payload exceeds the supported chunk count.");
                    }
                    chunkIndex++;
                }

                output.Flush(true);
                return Convert.ToHexString(hash.GetHashAndReset());
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
                ArrayPool<byte>.Shared.Return(plaintext);
                ArrayPool<byte>.Shared.Return(ciphertext);
            }
        }

        /// <summary>
        /// Reads the whole SPQ1 file into memory: a 4-byte magic, a 12-byte nonce, a 16-byte tag,
        /// then ciphertext, decrypted in one AES-GCM call with no associated data. A file shorter
        /// than 32 bytes or with a different magic returns false. A checksum mismatch or an
        /// occupied destination also returns false, and the staging and cleanup steps follow
        /// RestoreSpq2.
        /// </summary>
        private async Task<bool> RestoreLegacySpq1Async(QuarantineRecordEntity record, byte[] masterKey, CancellationToken ct)
        {
            // SPQ1 was a single-payload AES-GCM format: magic header, nonce, tag, then ciphertext.
            // It is only read for legacy records; new writes no longer use it.
            byte[] fileBytes = await File.ReadAllBytesAsync(record.QuarantinePath, ct).ConfigureAwait(false);
            // 4 + 12 + 16 gives a 32-byte fixed header; everything after it is ciphertext.
            int headerLength = LegacyMagicBytes.Length + NonceSizeBytes + TagSizeBytes;
            if (fileBytes.Length < headerLength || !fileBytes.AsSpan(0, LegacyMagicBytes.Length).SequenceEqual(LegacyMagicBytes))
            {
                return false;
            }

            byte[] nonce = fileBytes.AsSpan(LegacyMagicBytes.Length, NonceSizeBytes).ToArray();
            byte[] tag = fileBytes.AsSpan(LegacyMagicBytes.Length + NonceSizeBytes, TagSizeBytes).ToArray();
            byte[] ciphertext = fileBytes.AsSpan(headerLength).ToArray();
            byte[] plaintext = new byte[ciphertext.Length];

            try
            {
                using (var aesGcm = new AesGcm(masterKey, TagSizeBytes))
                {
                    aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
                }

                using (var sha = SHA256.Create())
                {
                    string actualChecksum = Convert.ToHexString(sha.ComputeHash(plaintext));
                    if (!ChecksumMatches(record.Sha256Checksum, actualChecksum))
                    {
                        return false;
                    }

                    if (record.IsDirectoryArchive)
                    {
                        string tempZip = Path.Combine(_quarantineDir, record.Id + ".restore.tmp");
                        string stagingDirectory = record.OriginalPath + $".storagepilot-restore-{Guid.NewGuid():N}";
                        try
                        {
                            // The decrypted ZIP is written out so ExtractArchiveSafely can open it
                            // with ZipFile.OpenRead.
                            await File.WriteAllBytesAsync(tempZip, plaintext, ct).ConfigureAwait(false);
                            await Task.Run(() => ExtractArchiveSafely(tempZip, stagingDirectory, ct), ct).ConfigureAwait(false);

                            if (File.Exists(record.OriginalPath) || Directory.Exists(record.OriginalPath))
                            {
                                return false;
                            }

                            string? parentDirectory = Path.GetDirectoryName(record.OriginalPath);
                            if (!string.IsNullOrWhiteSpace(parentDirectory))
                            {
                                Directory.CreateDirectory(parentDirectory);
                            }

                            Directory.Move(stagingDirectory, record.OriginalPath);
                            return true;
                        }
                        finally
                        {
                            if (File.Exists(tempZip))
                            {
                                try { File.Delete(tempZip); } catch { /* ignored */ }
                            }

                            if (Directory.Exists(stagingDirectory))
                            {
                                try { Directory.Delete(stagingDirectory, true); } catch { /* ignored */ }
                            }
                        }
                    }

                    string? parent = Path.GetDirectoryName(record.OriginalPath);
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    string stagingFile = record.OriginalPath + $".storagepilot-restore-{Guid.NewGuid():N}.tmp";
                    try
                    {
                        await File.WriteAllBytesAsync(stagingFile, plaintext, ct).ConfigureAwait(false);
                        if (File.Exists(record.OriginalPath) || Directory.Exists(record.OriginalPath))
                        {
                            return false;
                        }

                        File.Move(stagingFile, record.OriginalPath, overwrite: false);
                        return true;
                    }
                    finally
                    {
                        if (File.Exists(stagingFile))
                        {
                            try { File.Delete(stagingFile); } catch { /* ignored */ }
                        }
                    }
                }
            }
            finally
            {
                // Only plaintext is wiped here; the bytes read from the file are ciphertext.
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }

        /// <summary>
        /// Overwrites and deletes the vault file, then removes the record; returns false only when
        /// no record has the id. Overwrite and delete failures are swallowed, so the record is
        /// removed even if the file could not be deleted. Cancellation during the overwrite
        /// propagates, leaving both the file and the record in place.
        /// </summary>
        public async Task<bool> PurgeAsync(string quarantineItemId, CancellationToken ct = default)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
            var record = await db.QuarantineRecords.FirstOrDefaultAsync(q => q.Id == quarantineItemId, ct).ConfigureAwait(false);
            if (record == null) return false;

            if (File.Exists(record.QuarantinePath))
            {
                try
                {
                    // Best-effort single-pass zero overwrite of the file contents before deleting
                    long fileLen = new FileInfo(record.QuarantinePath).Length;
                    // Files of 0 bytes, or of 50 MiB (52,428,800 bytes) and above, are deleted
                    // without overwriting. For a 100,000-byte file the buffer is 65,536 bytes, and
                    // the loop writes 65,536 bytes and then 34,464.
                    if (fileLen > 0 && fileLen < 50 * 1024 * 1024) // Overwrite up to 50 MB
                    {
                        await using var fs = new FileStream(record.QuarantinePath, FileMode.Open, FileAccess.Write, FileShare.None);
                        byte[] zeroBuffer = new byte[Math.Min(fileLen, 65536)];
                        long written = 0;
                        while (written < fileLen)
                        {
                            ct.ThrowIfCancellationRequested();
                            // The cast cannot overflow, because the value is bounded by the buffer
                            // length of at most 65,536.
                            int toWrite = (int)Math.Min(zeroBuffer.Length, fileLen - written);
                            await fs.WriteAsync(zeroBuffer.AsMemory(0, toWrite), ct).ConfigureAwait(false);
                            written += toWrite;
                        }
                        await fs.FlushAsync(ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { } // Best-effort pre-overwrite before physical removal

                try { File.Delete(record.QuarantinePath); } catch (Exception) { }
            }

            db.QuarantineRecords.Remove(record);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Returns records newest first. CanRestore is reported true only for Active records, so a
        /// stale flag on a record in any other state never reaches callers.
        /// </summary>
        public async Task<IReadOnlyList<QuarantineItem>> GetQuarantinedItemsAsync(CancellationToken ct = default)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
            var records = await db.QuarantineRecords.OrderByDescending(q => q.QuarantinedAt).ToListAsync(ct).ConfigureAwait(false);

            return records.Select(r => new QuarantineItem
            {
                Id = r.Id,
                OriginalPath = r.OriginalPath,
                QuarantinePath = r.QuarantinePath,
                SizeBytes = r.SizeBytes,
                Sha256Checksum = r.Sha256Checksum,
                IsEncrypted = r.IsEncrypted,
                IsDirectoryArchive = r.IsDirectoryArchive,
                State = r.State,
                QuarantinedAt = r.QuarantinedAt,
                ExpiresAt = r.ExpiresAt,
                Category = r.Category,
                CanRestore = r.CanRestore && r.State == QuarantineState.Active
            }).ToList();
        }

        /// <summary>
        /// Age is measured from QuarantinedAt against the retentionPeriod argument; the stored
        /// ExpiresAt is not consulted. Only Active items qualify, so Pending, Corrupted, Restoring
        /// and Restored records are kept. Each purge opens its own DbContext through PurgeAsync.
        /// </summary>
        public async Task PurgeExpiredAsync(TimeSpan retentionPeriod, CancellationToken ct = default)
        {
            var items = await GetQuarantinedItemsAsync(ct).ConfigureAwait(false);
            var now = DateTime.UtcNow;
            // Only purge successfully quarantined (encrypted on disk) items past their retention period.
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                // The comparison is strict. With a 30-day period, an item quarantined 30 days and
                // one second ago is purged, while one at exactly 30 days is not.
                if (item.State == QuarantineState.Active && (now - item.QuarantinedAt) > retentionPeriod)
                {
                    await PurgeAsync(item.Id, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// An iterative depth-first scan that returns true on the first reparse point, including
        /// the root itself, and also on any error reading attributes or listing a folder. False
        /// means every entry was inspected and none was a link. This answer blocks deletion
        /// whenever the tree cannot be fully checked.
        /// </summary>
        private static bool ContainsReparsePointInTree(string rootPath, CancellationToken ct)
        {
            Stack<string> stack = new();
            stack.Push(rootPath);

            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string current = stack.Pop();

                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    return true;
                }

                IEnumerable<string> entries;
                try
                {
                    entries = Directory.EnumerateFileSystemEntries(current);
                }
                catch
                {
                    return true;
                }

                foreach (string entry in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        FileAttributes attributes = File.GetAttributes(entry);
                        if ((attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            return true;
                        }

                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            // Only directories that are not reparse points get here, so the scan
                            // never descends through a link.
                            stack.Push(entry);
                        }
                    }
                    catch
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// ReportedSizeBytes is the plaintext source size. ChecksumHex is the uppercase hex SHA-256
        /// of the bytes fed into the encrypting stream.
        /// </summary>
        private readonly record struct VaultWriteResult(long ReportedSizeBytes, string ChecksumHex);

        /// <summary>
        /// A write-only stream that fills fixed-size chunks, encrypting and writing each full chunk
        /// as it fills, and hashes the plaintext along the way. Callers must call Complete to write
        /// the last partial chunk and the terminator. Without Complete the file ends with no
        /// terminator, and DecryptSpq2ToFile fails on it. The stream does not own _output and never
        /// disposes it.
        /// </summary>
        private sealed class Spq2EncryptingStream : Stream
        {
            private readonly Stream _output;
            private readonly AesGcm _aesGcm;
            private readonly IncrementalHash _hash;
            private readonly byte[] _noncePrefix;
            private readonly byte[] _plaintextBuffer;
            private readonly byte[] _ciphertextBuffer;
            private readonly int _chunkSize;
            private int _buffered;
            /// <summary>
            /// Index of the next chunk to write. It also forms the last four bytes of that chunk's
            /// nonce, so it rises by one per chunk, terminator included.
            /// </summary>
            private uint _chunkIndex;
            private bool _completed;
            private bool _disposed;

            /// <summary>
            /// Stays empty until Complete finalizes the hash.
            /// </summary>
            public string ChecksumHex { get; private set; } = string.Empty;

            public Spq2EncryptingStream(Stream output, byte[] masterKey, int chunkSize)
            {
                if (chunkSize is < MinimumChunkSizeBytes or > MaximumChunkSizeBytes)
                {
                    throw new ArgumentOutOfRangeException(nameof(chunkSize));
                }

                _output = output;
                _chunkSize = chunkSize;
                _aesGcm = new AesGcm(masterKey, TagSizeBytes);
                _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                _noncePrefix = new byte[NoncePrefixSizeBytes];
                // A fresh random prefix per archive keeps nonces distinct across archives under
                // the same master key. Within one archive, the chunk index makes each nonce
                // unique.
                RandomNumberGenerator.Fill(_noncePrefix);
                _plaintextBuffer = ArrayPool<byte>.Shared.Rent(chunkSize);
                _ciphertextBuffer = ArrayPool<byte>.Shared.Rent(chunkSize);

                Span<byte> header = stackalloc byte[CurrentMagicBytes.Length + 4 + NoncePrefixSizeBytes];
                CurrentMagicBytes.CopyTo(header);
                BinaryPrimitives.WriteInt32LittleEndian(header.Slice(CurrentMagicBytes.Length, 4), chunkSize);
                _noncePrefix.CopyTo(header.Slice(CurrentMagicBytes.Length + 4, NoncePrefixSizeBytes));
                // The header is written at construction, so it always precedes chunk 0.
                _output.Write(header);
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => !_disposed;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            /// <summary>
            /// Flush only pushes chunks that are already encrypted. A partly filled chunk stays
            /// buffered until it fills or Complete runs, so flushing is no substitute for Complete.
            /// </summary>
            public override void Flush() => _output.Flush();
            public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
            public override void Write(ReadOnlySpan<byte> buffer)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_completed)
                {
                    throw new InvalidOperationException("SPQ2 stream has already been completed.");
                }

                while (!buffer.IsEmpty)
                {
                    // With 1 MiB chunks and 1,000,000 bytes already buffered, a 131,072-byte write
                    // copies 48,576 bytes and flushes the chunk. The next pass then buffers the
                    // remaining 82,496 bytes.
                    int count = Math.Min(_chunkSize - _buffered, buffer.Length);
                    buffer[..count].CopyTo(_plaintextBuffer.AsSpan(_buffered));
                    _buffered += count;
                    buffer = buffer[count..];

                    if (_buffered == _chunkSize)
                    {
                        FlushDataChunk();
                    }
                }
            }

            /// <summary>
            /// Complete is idempotent: a second call returns without writing. The terminator is an
            /// encrypted empty chunk at the next index, with length 0 in its associated data. An
            /// empty input produces only the header and a terminator at index 0.
            /// </summary>
            public void Complete()
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_completed)
                {
                    return;
                }

                if (_buffered > 0)
                {
                    FlushDataChunk();
                }

                byte[] nonce = BuildNonce(_noncePrefix, _chunkIndex);
                byte[] aad = BuildAdditionalAuthenticatedData(_chunkSize, _noncePrefix, _chunkIndex, 0);
                Span<byte> tag = stackalloc byte[TagSizeBytes];
                _aesGcm.Encrypt(nonce, ReadOnlySpan<byte>.Empty, Span<byte>.Empty, tag, aad);

                Span<byte> lengthBytes = stackalloc byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, 0);
                _output.Write(lengthBytes);
                _output.Write(tag);
                // GetHashAndReset finalizes the checksum. Writes are refused from here on, so the
                // reset hash is never fed again.
                ChecksumHex = Convert.ToHexString(_hash.GetHashAndReset());
                _completed = true;
            }

            private void FlushDataChunk()
            {
                // A data chunk at uint.MaxValue is refused, because incrementing past it would
                // wrap to 0 and reuse that chunk's nonce. The terminator may still take the last
                // index.
                if (_chunkIndex == uint.MaxValue)
                {
                    throw new InvalidOperationException("SPQ2 payload exceeds the supported chunk count.");
                }

                Span<byte> plaintext = _plaintextBuffer.AsSpan(0, _buffered);
                Span<byte> ciphertext = _ciphertextBuffer.AsSpan(0, _buffered);
                byte[] nonce = BuildNonce(_noncePrefix, _chunkIndex);
                byte[] aad = BuildAdditionalAuthenticatedData(_chunkSize, _noncePrefix, _chunkIndex, _buffered);
                Span<byte> tag = stackalloc byte[TagSizeBytes];

                _hash.AppendData(plaintext);
                _aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, aad);

                Span<byte> lengthBytes = stackalloc byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, _buffered);
                _output.Write(lengthBytes);
                _output.Write(ciphertext);
                _output.Write(tag);

                // The consumed plaintext is wiped before the buffer is refilled by the next Write.
                CryptographicOperations.ZeroMemory(plaintext);
                _buffered = 0;
                _chunkIndex++;
            }

            /// <summary>
            /// Wipes the plaintext buffer and returns both pooled buffers once, guarded by
            /// _disposed. _output is left open for its owner.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (!_disposed && disposing)
                {
                    CryptographicOperations.ZeroMemory(_plaintextBuffer);
                    ArrayPool<byte>.Shared.Return(_plaintextBuffer);
                    ArrayPool<byte>.Shared.Return(_ciphertextBuffer);
                    _hash.Dispose();
                    _aesGcm.Dispose();
                }
                _disposed = true;
                base.Dispose(disposing);
            }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        /// <summary>
        /// The nonce is the 8-byte random prefix followed by the chunk index in big-endian order,
        /// so chunk 1 ends in 00 00 00 01. Encryptor and decryptor both build it here, so they
        /// agree by construction.
        /// </summary>
        private static byte[] BuildNonce(ReadOnlySpan<byte> noncePrefix, uint chunkIndex)
        {
            byte[] nonce = new byte[NonceSizeBytes];
            noncePrefix.CopyTo(nonce.AsSpan(0, NoncePrefixSizeBytes));
            BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(NoncePrefixSizeBytes, 4), chunkIndex);
            return nonce;
        }

        /// <summary>
        /// Builds the 24-byte associated data: magic, chunk size (little-endian), nonce prefix,
        /// chunk index (big-endian) and plaintext length (little-endian). Any change to this layout
        /// makes every existing SPQ2 archive fail authentication.
        /// </summary>
        private static byte[] BuildAdditionalAuthenticatedData(
            int chunkSize,
            ReadOnlySpan<byte> noncePrefix,
            uint chunkIndex,
            int plaintextLength)
        {
            byte[] aad = new byte[CurrentMagicBytes.Length + 4 + NoncePrefixSizeBytes + 4 + 4];
            Span<byte> span = aad;

            CurrentMagicBytes.CopyTo(span);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(CurrentMagicBytes.Length, 4), chunkSize);
            noncePrefix.CopyTo(span.Slice(CurrentMagicBytes.Length + 4, NoncePrefixSizeBytes));
            BinaryPrimitives.WriteUInt32BigEndian(span.Slice(CurrentMagicBytes.Length + 4 + NoncePrefixSizeBytes, 4), chunkIndex);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(span.Length - 4), plaintextLength);
            return aad;
        }

        /// <summary>
        /// Compares hex digests ignoring case, since Convert.ToHexString yields uppercase. A blank
        /// expected value counts as a match, so only records that stored a checksum are compared.
        /// </summary>
        private static bool ChecksumMatches(string expected, string actual)
        {
            return string.IsNullOrWhiteSpace(expected)
                   || string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads only the first four bytes. Both magics are four bytes long, so one buffer sized
        /// from the legacy magic tests either. Fewer than four bytes read gives Unknown.
        /// </summary>
        private static VaultFormat ReadVaultFormat(string path)
        {
            Span<byte> magic = stackalloc byte[LegacyMagicBytes.Length];
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (input.Read(magic) != magic.Length)
            {
                return VaultFormat.Unknown;
            }

            if (magic.SequenceEqual(CurrentMagicBytes))
            {
                return VaultFormat.Spq2;
            }

            return magic.SequenceEqual(LegacyMagicBytes) ? VaultFormat.Spq1 : VaultFormat.Unknown;
        }

        /// <summary>
        /// Extracts into a directory that must not exist yet, rejecting any entry whose resolved
        /// path falls outside it. Files are created with CreateNew, so two entries with the same
        /// name make extraction throw rather than overwrite.
        /// </summary>
        private static void ExtractArchiveSafely(string archivePath, string destinationRoot, CancellationToken ct)
        {
            if (Directory.Exists(destinationRoot))
            {
                throw new IOException("Restore staging directory already exists.");
            }

            Directory.CreateDirectory(destinationRoot);
            // The trailing separator stops the prefix check from matching a sibling. For root
            // C:\R\x, an entry ..\x2\f resolves to C:\R\x2\f, which does not start with C:\R\x\
            // and is rejected.
            string normalizedRoot = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                    + Path.DirectorySeparatorChar;

            using ZipArchive archive = ZipFile.OpenRead(archivePath);
            byte[] buffer = ArrayPool<byte>.Shared.Rent(CopyBufferSizeBytes);
            try
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // GetFullPath resolves '..' segments, and Path.Combine keeps a rooted entry
                    // name as given. The prefix check below therefore sees the real destination.
                    string targetPath = Path.GetFullPath(Path.Combine(destinationRoot, relativePath));
                    if (!targetPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Recovery archive contains a path outside the restore root.");
                    }

                    // A trailing slash marks a directory entry. Either separator is accepted,
                    // whatever tool wrote the archive.
                    if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                    {
                        Directory.CreateDirectory(targetPath);
                        continue;
                    }

                    // Parents are created on demand, because an archive may list a file before the
                    // entry for its folder.
                    string? parent = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    using Stream input = entry.Open();
                    using FileStream output = new(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                    }
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(buffer);
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }
}
