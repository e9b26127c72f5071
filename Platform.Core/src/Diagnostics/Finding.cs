namespace Platform.Core.Diagnostics;

/// <summary>
/// One confirmed-or-probable health issue with evidence and recommendations.
/// </summary>
public sealed record Finding(
    string RuleId,
    Area Area,
    Severity Severity,
    Certainty Certainty,
    string Title,
    string Explanation,
    IReadOnlyList<Evidence> Evidence,
    IReadOnlyList<string> RecommendedActions)
{
    /// <summary>Single-evidence convenience.</summary>
    public static Finding Create(string ruleId, Area area, Severity severity, Certainty certainty,
        string title, string explanation, Evidence evidence, params string[] actions)
        => new(ruleId, area, severity, certainty, title, explanation, [evidence], actions);
}
