/*
 * Builds the app's real service container by reflecting into the non-public static
 * ConfigureServices after creating the machine scope, and StartAsync fails the test unless the
 * migration gate succeeds. Dispose releases the container, closes pooled SQLite connections, then
 * disposes the machine scope.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using StoragePilot.Core.Interfaces;

namespace StoragePilot.Tests;

/// <summary>
/// The services App.ConfigureServices builds, on a machine scope of the test's own, after the database
/// gate that OnLaunched runs first.
/// </summary>
public sealed class AppHost : IDisposable
{
    private readonly ServiceProvider _services;

    private AppHost(MachineScope machine)
    {
        Machine = machine;
        // ConfigureServices must stay a parameterless non-public static method returning a
        // ServiceProvider, or this line throws.
        _services = (ServiceProvider)typeof(StoragePilot.App.App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
    }

    public MachineScope Machine { get; }
    public TempTree Tree => Machine.Tree;

    public static async Task<AppHost> StartAsync()
    {
        var host = new AppHost(new MachineScope());
        var gate = await host.Get<IDatabaseMigrationService>().InitializeAsync();
        Assert.True(gate.IsSuccess, gate.Message);
        return host;
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        Machine.Dispose();
    }
}
