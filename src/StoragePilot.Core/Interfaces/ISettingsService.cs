namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Service for storing and retrieving persistent user preferences and custom exclusion lists.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// defaultValue has no default of its own, so every caller states the fallback explicitly,
        /// even when it is null.
        /// </summary>
        Task<T?> GetSettingAsync<T>(string key, T? defaultValue, CancellationToken ct = default);
        Task SetSettingAsync<T>(string key, T value, CancellationToken ct = default);
        
        Task<IReadOnlyList<string>> GetCustomExclusionsAsync(CancellationToken ct = default);
        Task AddCustomExclusionAsync(string path, CancellationToken ct = default);
        Task RemoveCustomExclusionAsync(string path, CancellationToken ct = default);
    }
}
