/*
 * Decides whether a path may be cleaned. It resolves the path to a full path without a trailing
 * separator, then looks for an exact match, ignoring case, among the expansions of each pattern of
 * every rule that allows in-app cleaning. The two-argument constructor lets callers supply the
 * rule list and the environment-variable expander instead of the defaults.
 */
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Scanner.Insights;

/// <summary>Allows in-app cleanup only for the exact cache folders defined by the curated knowledge
/// base. Stronger than a raw path filter: a folder one character off its pattern is refused.</summary>
public sealed class KnownCacheLocationPolicy : ICleanableLocationPolicy
{
    private readonly IReadOnlyList<StorageInsightRule> _rules;
    private readonly Func<string, string> _expand;

    public KnownCacheLocationPolicy()
        : this(StorageKnowledgeBase.Rules, Environment.ExpandEnvironmentVariables)
    {
    }

    public KnownCacheLocationPolicy(IReadOnlyList<StorageInsightRule> rules, Func<string, string> expand)
    {
        _rules = rules;
        _expand = expand;
    }

    public bool IsCleanableLocation(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string full;
        try
        {
            // Relative paths resolve against the current directory. Input that GetFullPath rejects
            // is treated as not cleanable.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            return false;
        }

        foreach (StorageInsightRule rule in _rules.Where(r => r.AllowsInAppClean))
        {
            foreach (string pattern in rule.PathPatterns)
            {
                // Environment variables are expanded first, and then ExpandPattern turns the
                // pattern into the concrete paths compared below.
                foreach (string expanded in StorageInsightsService.ExpandPattern(_expand(pattern), targetsFile: false))
                {
                    if (string.Equals(expanded, full, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }
}
