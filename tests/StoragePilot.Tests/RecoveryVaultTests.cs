using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;
using StoragePilot.Cleanup;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;
using StoragePilot.FileSystem;
using StoragePilot.Infrastructure.Data;
using StoragePilot.Infrastructure.Services;
using StoragePilot.Scanner;

namespace StoragePilot.Tests;

/// <summary>
/// Shares the known-folders collection because MachineScope redirects XDG_DATA_HOME, and the vault
/// follows it.
/// </summary>
[Collection(MachineScopeCollection.Name)]
public sealed class RecoveryVaultTests : IDisposable
{
    private readonly MachineScope _machine = new();
    private readonly TestDatabase _db = new();
    private readonly SettingsService _settings;
    private readonly QuarantineService _engine;
    private readonly RetentionAwareQuarantineService _vault;
    private readonly RecoveryWorkflowService _recovery;

    public RecoveryVaultTests()
    {
        _settings = new SettingsService(_db.Factory);
        _engine = new QuarantineService(_db.Factory, new SafetyEngine());
        // Engine, vault and workflow share one database, so records written by one are seen by the
        // others.
        _vault = new RetentionAwareQuarantineService(_engine, _settings, _db.Factory, NullLogger<RetentionAwareQuarantineService>.Instance);
        _recovery = new RecoveryWorkflowService(_engine, _vault);
    }

    public void Dispose()
    {
        _db.Dispose();
        _machine.Dispose();
    }

    private TempTree Tree => _machine.Tree;

    [Fact]
    public async Task FileAndFolderGoToTheVaultEncryptedAndComeBackVerified()
    {
        // Retention of 30 days: every record's ExpiresAt must sit 30 days after its QuarantinedAt.
        await _settings.SetSettingAsync(RecoveryVaultPolicy.RetentionDaysSettingKey, 30);
        string file = Tree.File("work/report.bin", 3000, fill: 42);
        string folder = Tree.Dir("work/build");
        Tree.File("work/build/out/a.dll", 500, fill: 5);

        var fileItem = await _vault.QuarantineFileAsync(file, "LargeFiles");
        var folderItem = await _vault.QuarantineFileAsync(folder, "DeveloperArtifact");

        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
        Assert.StartsWith(_engine.QuarantineDirectory, fileItem.QuarantinePath);
        // A plain copy of 3000 bytes of 42 would contain 64-byte runs of 42. Their absence shows
        // the stored content is not the original bytes.
        Assert.True(File.ReadAllBytes(fileItem.QuarantinePath).AsSpan().IndexOf(Enumerable.Repeat((byte)42, 64).ToArray()) < 0);
        var listed = await _vault.GetQuarantinedItemsAsync();
        Assert.Equal(2, listed.Count);
        Assert.All(listed, item =>
        {
            Assert.Equal(QuarantineState.Active, item.State);
            Assert.Equal(30, Math.Round((item.ExpiresAt - item.QuarantinedAt).TotalDays));
        });

        Assert.Equal(RecoveryRestoreStatus.Success, (await _recovery.RestoreAsync(fileItem.Id)).Status);
        Assert.Equal(RecoveryRestoreStatus.Success, (await _recovery.RestoreAsync(folderItem.Id)).Status);
        Assert.Equal(Enumerable.Repeat((byte)42, 3000), File.ReadAllBytes(file));
        Assert.Equal(500, new FileInfo(Path.Combine(folder, "out", "a.dll")).Length);
        // A successful restore removes the vault copy.
        Assert.False(File.Exists(fileItem.QuarantinePath));
    }

    [Fact]
    public async Task RestoreIsRefusedOverAnOccupiedDestinationAndForAnAlteredVaultFile()
    {
        string occupied = Tree.File("a.txt", 100);
        string altered = Tree.File("b.txt", 100);
        var occupiedItem = await _vault.QuarantineFileAsync(occupied, "Other");
        var alteredItem = await _vault.QuarantineFileAsync(altered, "Other");
        // Reoccupies a.txt with 7 bytes after it was vaulted, so its restore must collide.
        Tree.File("a.txt", 7, fill: 3);
        // Changes one byte in the middle of the stored copy of b.txt.
        using (var stream = new FileStream(alteredItem.QuarantinePath, FileMode.Open))
        {
            stream.Seek(stream.Length / 2, SeekOrigin.Begin);
            stream.WriteByte(0xFF);
        }

        var collision = await _recovery.RestoreAsync(occupiedItem.Id);
        Assert.Equal(RecoveryRestoreStatus.Collision, collision.Status);
        // The collision leaves the 7-byte occupant untouched.
        Assert.Equal(7, new FileInfo(occupied).Length);

        // The destination taken after the workflow's check, then a cancelled restore: the backup stays restorable.
        Assert.False(await _vault.RestoreAsync(occupiedItem.Id));
        Assert.Equal(7, new FileInfo(occupied).Length);
        // Frees the destination, so only the cancellation can stop the next restore.
        File.Delete(occupied);
        using var cancel = new CancellationTokenSource();
        // A second engine on the same database file, whose interceptor cancels the token once a
        // Restoring state has been saved.
        var cancelling = new QuarantineService(new PooledDbContextFactory<StoragePilotDbContext>(
            new DbContextOptionsBuilder<StoragePilotDbContext>().UseSqlite($"Data Source={_db.Path}")
                .AddInterceptors(new CancelOnceRestoring(cancel)).Options), new SafetyEngine());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelling.RestoreAsync(occupiedItem.Id, cancel.Token));
        // Cancellation after the Restoring save must leave the record Active and restorable, and a
        // later restore succeeds.
        Assert.True((await _vault.GetQuarantinedItemsAsync()).Single(i => i.Id == occupiedItem.Id) is { State: QuarantineState.Active, CanRestore: true });
        Assert.Equal(RecoveryRestoreStatus.Success, (await _recovery.RestoreAsync(occupiedItem.Id)).Status);
        Assert.Equal(100, new FileInfo(occupied).Length);

        // Authenticated decryption fails loudly; the Recovery page reports the exception.
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(() => _recovery.RestoreAsync(alteredItem.Id));
        // Failed decryption writes nothing at the original path and marks the record Corrupted.
        Assert.False(File.Exists(altered));
        Assert.Equal(QuarantineState.Corrupted, (await _vault.GetQuarantinedItemsAsync()).Single(i => i.Id == alteredItem.Id).State);
    }

    /// <summary>
    /// Cancels the token right after any save that leaves a tracked record in Restoring. The
    /// restore is then cancelled after that state is stored.
    /// </summary>
    private sealed class CancelOnceRestoring(CancellationTokenSource cancel) : SaveChangesInterceptor
    {
        public override ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken ct = default)
        {
            if (eventData.Context!.ChangeTracker.Entries<QuarantineRecordEntity>().Any(e => e.Entity.State == QuarantineState.Restoring))
            {
                cancel.Cancel();
            }
            return base.SavedChangesAsync(eventData, result, ct);
        }
    }

    [Fact]
    public async Task ItemsAreDeletedOneByOneOrWhenExpired()
    {
        var kept = await _vault.QuarantineFileAsync(Tree.File("keep.txt", 10), "Other");
        var purged = await _vault.QuarantineFileAsync(Tree.File("purge.txt", 10), "Other");
        var expired = await _vault.QuarantineFileAsync(Tree.File("old.txt", 10), "Other");
        await using (var context = await _db.Factory.CreateDbContextAsync())
        {
            // Backdates one record by a day so only it counts as expired.
            context.QuarantineRecords.Single(r => r.Id == expired.Id).ExpiresAt = DateTime.UtcNow.AddDays(-1);
            await context.SaveChangesAsync();
        }

        Assert.True(await _vault.PurgeAsync(purged.Id));
        // purge.txt is already gone and keep.txt has not expired, so exactly one item, old.txt, is
        // deleted.
        Assert.Equal(1, await _recovery.DeleteExpiredItemsAsync());

        Assert.Equal(kept.Id, Assert.Single(await _vault.GetQuarantinedItemsAsync()).Id);
        Assert.False(File.Exists(purged.QuarantinePath));
        Assert.False(File.Exists(expired.QuarantinePath));
    }

    [Fact]
    public async Task InterruptedOperationsAreReconciledAndAPendingCopyCanBeDiscarded()
    {
        var moved = await _vault.QuarantineFileAsync(Tree.File("moved.txt", 10), "Other");
        var lost = await _vault.QuarantineFileAsync(Tree.File("lost.txt", 10), "Other");
        string stillThere = Tree.File("still-there.txt", 10);
        var copied = await _vault.QuarantineFileAsync(stillThere, "Other");
        // The original reappears beside its vault copy. With both present the pending copy can be
        // discarded; moved.txt, whose original is gone, cannot.
        Tree.File("still-there.txt", 10);
        // lost.txt now has neither its original nor a vault copy; reconciling marks it Corrupted.
        File.Delete(lost.QuarantinePath);
        await using (var context = await _db.Factory.CreateDbContextAsync())
        {
            foreach (var record in context.QuarantineRecords)
            {
                // Rewinds every record to Pending and not restorable, as if the process stopped
                // mid-operation.
                record.State = QuarantineState.Pending;
                record.CanRestore = false;
            }
            await context.SaveChangesAsync();
        }

        Assert.False(await _recovery.DiscardPendingRecoveryCopyAsync(moved.Id));
        Assert.True(await _recovery.DiscardPendingRecoveryCopyAsync(copied.Id));
        // moved.txt still has its vault copy, so reconciling returns it to Active.
        await _recovery.RecoverInterruptedOperationsAsync();

        var items = await _vault.GetQuarantinedItemsAsync();
        Assert.Equal(QuarantineState.Active, items.Single(i => i.Id == moved.Id).State);
        Assert.Equal(QuarantineState.Corrupted, items.Single(i => i.Id == lost.Id).State);
        Assert.DoesNotContain(items, i => i.Id == copied.Id);
        // Discarding drops the record but leaves the original file in place.
        Assert.True(File.Exists(stillThere));
    }

    [Fact]
    public async Task DuplicateRemovalMovesTheChosenCopiesAndKeepsTheKeeper()
    {
        var detector = new DuplicateDetector(new FileSystemTraversalService());
        string keeper = Tree.File("dups/keeper.bin", 4096, fill: 1);
        string copy = Tree.File("dups/copy.bin", 4096, fill: 1);
        string changed = Tree.File("other/copy2.bin", 4096, fill: 1);
        // All three files share size and fill, so they form one group.
        var group = Assert.Single(await detector.FindDuplicatesAsync(Tree.Root, minSizeBytes: 1));
        var removal = new DuplicateRemovalService(detector, _vault);
        var request = new DuplicateRemovalRequest
        {
            KeeperPath = keeper,
            PathsToRemove = [copy, changed, keeper],
            ExpectedSha256 = group.Hash,
            ExpectedFileSizeBytes = group.FileSizeBytes
        };

        // One copy changed after the scan fails the hash check, and nothing moves, not even the
        // unchanged copy.
        Tree.File("other/copy2.bin", 4096, fill: 2);
        var refused = await removal.MoveCopiesToRecoveryAsync(request);
        Assert.True(refused.VerificationFailed);
        Assert.Equal(0, refused.MovedCount);
        Assert.True(File.Exists(copy));

        // Putting back the scanned content lets the same request pass.
        Tree.File("other/copy2.bin", 4096, fill: 1);
        var summary = await removal.MoveCopiesToRecoveryAsync(request);
        Assert.Equal(2, summary.MovedCount);
        // 2 × 4096 = 8192.
        Assert.Equal(8192, summary.BytesMovedToRecovery);
        Assert.True(File.Exists(keeper));
        Assert.False(File.Exists(copy) || File.Exists(changed));
        Assert.Equal(2, (await _vault.GetQuarantinedItemsAsync()).Count(i => i.Category == nameof(CleanupCategory.Duplicates)));
    }
}
