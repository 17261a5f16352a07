/*
 * Scan tuning: whether to include installed apps, a minimum app size of 100 MiB, and at most three
 * parallel measurements.
 */
namespace StoragePilot.Core.Models;

public sealed class StorageInsightOptions
{
    public bool IncludeInstalledApps { get; set; } = true;
    public long MinAppBytes { get; set; } = 104857600;
    public int MaxParallelMeasurements { get; set; } = 3;
}
