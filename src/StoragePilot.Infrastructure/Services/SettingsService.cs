/*
 * Stores user settings as JSON text keyed by name in the UserSettings table, and uses that store
 * to keep a list of custom scan exclusion paths. Reads fall back to a caller-supplied default, and
 * writes insert or update the row for the key. The exclusion helpers read the whole list, change
 * it in memory and write it back under one key.
 */
using Microsoft.EntityFrameworkCore;
using StoragePilot.Infrastructure.Data;
using StoragePilot.Core.Interfaces;
using System.Text.Json;

namespace StoragePilot.Infrastructure.Services;

public class SettingsService : ISettingsService
{
    private readonly IDbContextFactory<StoragePilotDbContext> _contextFactory;
    private const string ExclusionsKey = "ScanExclusions";

    public SettingsService(IDbContextFactory<StoragePilotDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<T?> GetSettingAsync<T>(string key, T? defaultValue, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Database.EnsureCreatedAsync(ct);
        var entity = await db.UserSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        // A missing row or blank JSON returns the default without deserializing.
        if (entity == null || string.IsNullOrWhiteSpace(entity.ValueJson))
            return defaultValue;

        try
        {
            // JSON that deserializes to null, such as the literal null, gives the default. Any
            // exception from malformed or mismatched JSON also gives the default.
            return JsonSerializer.Deserialize<T>(entity.ValueJson) ?? defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    public async Task SetSettingAsync<T>(string key, T value, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Database.EnsureCreatedAsync(ct);
        // Serialized before the lookup. An existing key updates its row instead of adding a second
        // one, and UpdatedAt is set in UTC either way.
        var json = JsonSerializer.Serialize(value);
        var entity = await db.UserSettings.FirstOrDefaultAsync(s => s.Key == key, ct);

        if (entity == null)
        {
            db.UserSettings.Add(new UserSettingEntity
            {
                Key = key,
                ValueJson = json,
                UpdatedAt = DateTime.UtcNow
            });
        }
        else
        {
            entity.ValueJson = json;
            entity.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<string>> GetCustomExclusionsAsync(CancellationToken ct = default)
    {
        // The second fallback keeps the result non-null even if the stored value deserializes to
        // nothing usable.
        return await GetSettingAsync(ExclusionsKey, new List<string>(), ct) ?? new List<string>();
    }

    public async Task AddCustomExclusionAsync(string path, CancellationToken ct = default)
    {
        var current = (await GetCustomExclusionsAsync(ct)).ToList();
        // Matching ignores case, so adding C:\Temp when c:\temp is already listed changes nothing
        // and skips the write.
        if (!current.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            current.Add(path);
            await SetSettingAsync(ExclusionsKey, current, ct);
        }
    }

    public async Task RemoveCustomExclusionAsync(string path, CancellationToken ct = default)
    {
        var current = (await GetCustomExclusionsAsync(ct)).ToList();
        // Removes every entry equal to path ignoring case, and writes only when at least one was
        // removed.
        if (current.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            await SetSettingAsync(ExclusionsKey, current, ct);
        }
    }
}
