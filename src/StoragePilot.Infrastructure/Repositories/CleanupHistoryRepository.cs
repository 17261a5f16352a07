/*
 * Persists cleanup sessions with their per-item results through Entity Framework and reads them
 * back as summaries. Each method creates and disposes its own database context from the factory
 * and makes sure the schema exists before querying. Saving stamps an integrity hash on the session
 * and on every item row. Both read paths rebuild the summary from the stored rows, recompute the
 * hash and set IsIntegrityVerified from the comparison. Session ids are stored as GUID strings and
 * parsed back on read.
 */
using Microsoft.EntityFrameworkCore;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Infrastructure.Data;

namespace StoragePilot.Infrastructure.Repositories;

public class CleanupHistoryRepository : ICleanupHistoryRepository
{
    private readonly IDbContextFactory<StoragePilotDbContext> _contextFactory;

    public CleanupHistoryRepository(IDbContextFactory<StoragePilotDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task SaveCleanupSessionAsync(CleanupSessionSummary session, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Runs before every query in this class, so the database and its tables exist even on
        // first use.
        await db.Database.EnsureCreatedAsync(ct);
        // The hash is computed from the incoming session and also written back onto it, so the
        // caller's object carries the stored hash even if the save below fails.
        var integrityHash = session.ComputeIntegrityHash();
        session.IntegrityHash = integrityHash;

        // Guid.ToString() gives the hyphenated form that GetSessionDetailsAsync later converts to
        // for its lookup. DisplayName is derived from the path, e.g. /tmp/a.log gives a.log.
        // BytesFreed is stored as SizeBytes, and every item row repeats the session's hash.
        var entity = new CleanupSessionEntity
        {
            Id = session.SessionId.ToString(),
            Timestamp = session.Timestamp,
            TotalItemsSelected = session.TotalItemsSelected,
            TotalBytesRecovered = session.TotalBytesRecovered,
            SuccessfulCount = session.SuccessfulCount,
            SkippedCount = session.SkippedCount,
            LockedCount = session.LockedCount,
            PermissionDeniedCount = session.PermissionDeniedCount,
            FailedCount = session.FailedCount,
            IntegrityHash = integrityHash,
            Items = session.Results.Select(r => new CleanupItemEntity
            {
                CleanupSessionId = session.SessionId.ToString(),
                Path = r.Path,
                DisplayName = Path.GetFileName(r.Path),
                SizeBytes = r.BytesFreed,
                Status = r.Status,
                ErrorMessage = r.ErrorMessage,
                Quarantined = r.Quarantined,
                QuarantinePath = r.QuarantinePath,
                IntegrityHash = integrityHash
            }).ToList()
        };

        // Adding the session together with its Items list lets one SaveChangesAsync insert the
        // session and all of its item rows.
        db.CleanupSessions.Add(entity);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<CleanupSessionSummary>> GetCleanupHistoryAsync(int limit = 20, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Database.EnsureCreatedAsync(ct);
        // Items are loaded eagerly. Sessions come newest first and at most limit of them are
        // returned, so limit 0 yields an empty list.
        var entities = await db.CleanupSessions
            .Include(s => s.Items)
            .OrderByDescending(s => s.Timestamp)
            .Take(limit)
            .ToListAsync(ct);

        return entities.Select(e =>
        {
            // Guid.Parse throws if a stored Id is not GUID text. DisplayName is not read back,
            // since the path already carries it.
            var summary = new CleanupSessionSummary
            {
                SessionId = Guid.Parse(e.Id),
                Timestamp = e.Timestamp,
                TotalItemsSelected = e.TotalItemsSelected,
                TotalBytesRecovered = e.TotalBytesRecovered,
                SuccessfulCount = e.SuccessfulCount,
                SkippedCount = e.SkippedCount,
                LockedCount = e.LockedCount,
                PermissionDeniedCount = e.PermissionDeniedCount,
                FailedCount = e.FailedCount,
                IntegrityHash = e.IntegrityHash,
                Results = e.Items.Select(i => new CleanupResult
                {
                    ItemId = i.Id,
                    Path = i.Path,
                    BytesFreed = i.SizeBytes,
                    Status = i.Status,
                    ErrorMessage = i.ErrorMessage,
                    Quarantined = i.Quarantined,
                    QuarantinePath = i.QuarantinePath
                }).ToList()
            };
            // Verified only when a hash was stored and it equals the hash recomputed from the
            // rebuilt summary, ignoring letter case. A row saved with no hash reports false, as
            // does any stored value that feeds the hash and changed after saving.
            summary.IsIntegrityVerified = !string.IsNullOrEmpty(e.IntegrityHash)
                && string.Equals(e.IntegrityHash, summary.ComputeIntegrityHash(), StringComparison.OrdinalIgnoreCase);
            return summary;
        }).ToList();
    }

    public async Task<CleanupSessionSummary?> GetSessionDetailsAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Database.EnsureCreatedAsync(ct);
        // Converted with the same ToString() format used on save, so the query compares plain
        // strings.
        var sid = sessionId.ToString();
        var e = await db.CleanupSessions
            .Include(s => s.Items)
            .FirstOrDefaultAsync(s => s.Id == sid, ct);

        // An unknown id yields null rather than an exception.
        if (e == null) return null;

        var summary = new CleanupSessionSummary
        {
            SessionId = Guid.Parse(e.Id),
            Timestamp = e.Timestamp,
            TotalItemsSelected = e.TotalItemsSelected,
            TotalBytesRecovered = e.TotalBytesRecovered,
            SuccessfulCount = e.SuccessfulCount,
            SkippedCount = e.SkippedCount,
            LockedCount = e.LockedCount,
            PermissionDeniedCount = e.PermissionDeniedCount,
            FailedCount = e.FailedCount,
            IntegrityHash = e.IntegrityHash,
            Results = e.Items.Select(i => new CleanupResult
            {
                ItemId = i.Id,
                Path = i.Path,
                BytesFreed = i.SizeBytes,
                Status = i.Status,
                ErrorMessage = i.ErrorMessage,
                Quarantined = i.Quarantined,
                QuarantinePath = i.QuarantinePath
            }).ToList()
        };
        // Same verification rule as in GetCleanupHistoryAsync.
        summary.IsIntegrityVerified = !string.IsNullOrEmpty(e.IntegrityHash)
            && string.Equals(e.IntegrityHash, summary.ComputeIntegrityHash(), StringComparison.OrdinalIgnoreCase);
        return summary;
    }
}
