/*
 * Gives each test its own SQLite database file inside a TempTree, together with a pooled context
 * factory built on the same connection string and a helper that runs raw SQL over a separate
 * connection. Dispose first clears every SQLite connection pool, because pooled connections can
 * keep the file open and stop the folder from being deleted.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using StoragePilot.Infrastructure.Data;

namespace StoragePilot.Tests;

/// <summary>A SQLite file in a temp folder with the context factory the app builds for it.</summary>
public sealed class TestDatabase : IDisposable
{
    private readonly TempTree _folder = new();

    public TestDatabase()
    {
        Path = System.IO.Path.Combine(_folder.Root, "storagepilot.db");
        Factory = new PooledDbContextFactory<StoragePilotDbContext>(
            new DbContextOptionsBuilder<StoragePilotDbContext>().UseSqlite($"Data Source={Path}").Options);
    }

    public string Path { get; }
    public string Folder => _folder.Root;
    public IDbContextFactory<StoragePilotDbContext> Factory { get; }

    public void Execute(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        _folder.Dispose();
    }
}
