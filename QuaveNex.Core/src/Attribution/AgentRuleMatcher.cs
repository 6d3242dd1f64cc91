using QuaveNex.Models;

namespace QuaveNex.Attribution;

/// <summary>
/// Advisory, never authoritative. The ETW ancestry chain is the evidence; a rule only determines which
/// configured agent bucket counts as evidence for review chips, highlights, and filters.
/// </summary>
public sealed class AgentRuleMatcher
{
    private readonly IReadOnlyList<AgentRule> _rules;

    /// <summary>
    /// Rules with neither condition are dropped here, and the rest are kept in SortOrder then Id
    /// order, so the first match in Match is deterministic.
    /// </summary>
    public AgentRuleMatcher(IEnumerable<AgentRule> rules)
        => _rules = rules.Where(r => r.Enabled && (r.Image != null || r.CommandLineContains != null))
            .OrderBy(r => r.SortOrder).ThenBy(r => r.Id).ToList();

    public int Count => _rules.Count;

    /// <summary>
    /// Returns the first matching rule in that order, or null; an earlier rule wins when several
    /// match.
    /// </summary>
    public AgentRule? Match(ProcessInfo process)
    {
        foreach (AgentRule rule in _rules)
            if (Matches(rule, process)) return rule;
        return null;
    }

    public static bool Matches(AgentRule rule, ProcessInfo process)
    {
        if (rule.Image != null && !string.Equals(process.Image, rule.Image, StringComparison.OrdinalIgnoreCase))
            return false;
        if (rule.CommandLineContains != null
            && process.CommandLine.IndexOf(rule.CommandLineContains, StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        // A rule with no conditions never matches: it would stamp every file write as that agent.
        return rule.Image != null || rule.CommandLineContains != null;
    }
}
