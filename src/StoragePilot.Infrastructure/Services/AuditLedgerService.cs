/*
 * Maintains an append-only audit log in which each entry stores the SHA-256 hash of its own fields
 * plus its predecessor's hash, forming a chain. Appends are serialized by a semaphore. Each append
 * reads the newest entry to derive the next sequence number and link, then saves. Each operation
 * opens a short-lived context from the factory and ensures the schema exists first. Verification
 * walks entries in sequence order and recomputes every hash with the same ComputeHash used when
 * appending, so both paths must format fields identically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Infrastructure.Data;

namespace StoragePilot.Infrastructure.Services;

/// <summary>
/// Implements the Tamper-Evident Append-Only cryptographic ledger.
/// </summary>
public class AuditLedgerService : IAuditLedgerService
{
    /// <summary>
    /// Serves as the predecessor hash of the first entry, both when appending to an empty ledger
    /// and as the starting expectation during verification; changing it makes every existing chain
    /// fail verification.
    /// </summary>
    public const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

    private readonly IDbContextFactory<StoragePilotDbContext> _contextFactory;
    /// <summary>
    /// Allows one append at a time within this instance, so two concurrent callers cannot read the
    /// same last entry and write two entries with the same sequence number and predecessor.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public AuditLedgerService(IDbContextFactory<StoragePilotDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<AuditEventRecord> AppendEventAsync(string eventType, string targetPath, string details, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            await db.Database.EnsureCreatedAsync(ct);

            // Determine next sequence value and predecessor hash chain linkage
            var lastEntry = await db.AuditLedger
                .OrderByDescending(e => e.SequenceNumber)
                .FirstOrDefaultAsync(ct);

            // An empty ledger yields sequence 1 linked to GenesisHash; if the last entry is #7,
            // the new one is #8 and carries #7's EntryHash as its PreviousHash.
            long nextSequence = (lastEntry?.SequenceNumber ?? 0) + 1;
            string previousHash = lastEntry?.EntryHash ?? GenesisHash;
            
            // Standardize timestamp to second precision for deterministic cross-database digest matching
            var now = DateTime.UtcNow;
            // Dropping sub-second ticks makes the stored timestamp equal the second-precision
            // value the hash is computed from.
            var timestamp = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);

            // Compute signature of this event entry
            var computedHash = ComputeHash(nextSequence, timestamp, eventType, targetPath, details, previousHash);

            var entity = new AuditEventEntity
            {
                SequenceNumber = nextSequence,
                Timestamp = timestamp,
                EventType = eventType,
                TargetPath = targetPath,
                Details = details,
                PreviousHash = previousHash,
                EntryHash = computedHash,
            };

            db.AuditLedger.Add(entity);
            // The entry is saved before the semaphore is released in the finally block, so the
            // next append reads it as the latest entry.
            await db.SaveChangesAsync(ct);

            return new AuditEventRecord
            {
                SequenceNumber = entity.SequenceNumber,
                Timestamp = entity.Timestamp,
                EventType = entity.EventType,
                TargetPath = entity.TargetPath,
                Details = entity.Details,
                PreviousHash = entity.PreviousHash,
                EntryHash = entity.EntryHash,
            };
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Returns the newest entries first, at most limit of them, copied into records rather than
    /// returning the tracked entities.
    /// </summary>
    public async Task<IReadOnlyList<AuditEventRecord>> GetLedgerAsync(int limit = 100, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Database.EnsureCreatedAsync(ct);

        var entities = await db.AuditLedger
            .OrderByDescending(e => e.SequenceNumber)
            .Take(limit)
            .ToListAsync(ct);

        return entities.Select(e => new AuditEventRecord
        {
            SequenceNumber = e.SequenceNumber,
            Timestamp = e.Timestamp,
            EventType = e.EventType,
            TargetPath = e.TargetPath,
            Details = e.Details,
            PreviousHash = e.PreviousHash,
            EntryHash = e.EntryHash,
        }).ToList();
    }

    /// <summary>
    /// Stops at the first failing entry, and TotalEntriesChecked then counts only the entries that
    /// passed before it.
    /// </summary>
    public async Task<AuditLedgerValidationResult> VerifyLedgerIntegrityAsync(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Database.EnsureCreatedAsync(ct);

        var entities = await db.AuditLedger
            .OrderBy(e => e.SequenceNumber)
            .ToListAsync(ct);

        if (entities.Count == 0)
        {
            return new AuditLedgerValidationResult
            {
                IsValid = true,
                TotalEntriesChecked = 0
            };
        }

        long expectedSequence = 1;
        string expectedPreviousHash = GenesisHash;

        foreach (var entity in entities)
        {
            ct.ThrowIfCancellationRequested();

            // 1. Verify sequence number continuity
            if (entity.SequenceNumber != expectedSequence)
            {
                // For stored sequences 1, 2, 4, the third entry fails here with expected #3,
                // reporting 2 entries checked and #4 as broken.
                return new AuditLedgerValidationResult
                {
                    IsValid = false,
                    TotalEntriesChecked = expectedSequence - 1,
                    BrokenSequenceNumber = entity.SequenceNumber,
                    FailureReason = $"Sequence gap detected: expected #{expectedSequence} but found #{entity.SequenceNumber}."
                };
            }

            // 2. Verify hash chaining (linkage)
            if (!string.Equals(entity.PreviousHash, expectedPreviousHash, StringComparison.OrdinalIgnoreCase))
            {
                return new AuditLedgerValidationResult
                {
                    IsValid = false,
                    TotalEntriesChecked = expectedSequence - 1,
                    BrokenSequenceNumber = entity.SequenceNumber,
                    FailureReason = $"Hash chain broken at #{entity.SequenceNumber}: previous hash does not match predecessor hash."
                };
            }

            // 3. Verify hash content (signature)
            var recomputedHash = ComputeHash(entity.SequenceNumber, entity.Timestamp, entity.EventType, entity.TargetPath, entity.Details, entity.PreviousHash);
            // The comparison ignores case because ToHexString emits uppercase, so a hash stored in
            // lowercase still matches.
            if (!string.Equals(entity.EntryHash, recomputedHash, StringComparison.OrdinalIgnoreCase))
            {
                return new AuditLedgerValidationResult
                {
                    IsValid = false,
                    TotalEntriesChecked = expectedSequence - 1,
                    BrokenSequenceNumber = entity.SequenceNumber,
                    FailureReason = $"Payload tamper detected at #{entity.SequenceNumber}: hash signature does not match recomputed SHA-256 payload."
                };
            }

            // Each verified entry's own hash becomes the expected PreviousHash of the next entry,
            // which links the whole sequence back to GenesisHash.
            expectedPreviousHash = entity.EntryHash;
            expectedSequence++;
        }

        return new AuditLedgerValidationResult
        {
            IsValid = true,
            TotalEntriesChecked = entities.Count
        };
    }

    /// <summary>
    /// SpecifyKind relabels the timestamp as UTC without converting it, so a value read back with
    /// unspecified kind formats the same as when it was written. The fields are joined with '|' in
    /// a fixed order, and the digest is returned as 64 uppercase hex characters.
    /// </summary>
    public static string ComputeHash(long sequence, DateTime timestamp, string eventType, string targetPath, string details, string previousHash)
    {
        var tsStr = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ");
        var payload = $"{sequence}|{tsStr}|{eventType}|{targetPath}|{details}|{previousHash}";
        
        var bytes = Encoding.UTF8.GetBytes(payload);
        var hashBytes = SHA256.HashData(bytes);
        return Convert.ToHexString(hashBytes);
    }
}
