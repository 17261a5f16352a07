/*
 * A score with a summary and three factor lists that start empty, so callers can add without null
 * checks.
 */
namespace StoragePilot.Core.Models;

public class StorageHealthScore
{
    public int Score { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<string> PositiveFactors { get; set; } = new();
    public List<string> WarningFactors { get; set; } = new();
    public List<string> NegativeFactors { get; set; } = new();
}
