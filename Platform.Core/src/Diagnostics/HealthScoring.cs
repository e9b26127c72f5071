using System.Linq;

namespace Platform.Core.Diagnostics;

/// <summary>
/// Assess: a pure function of the check results, with no state and no I/O.
/// AssessArea applies the per-area status rule; the overall status is the worst area; ComputeIndex is
/// the advisory 0–100 figure: 100 minus, per rule, the weight of its worst severity, floored at zero.
///
/// Assess takes a started and a finished timestamp rather than reading the clock, so an assessment
/// is deterministic apart from those and a test can supply fixed values.
/// </summary>
public static class HealthScoring
{
    /// <summary>The coverage floor; below it an area without findings is insufficient data.</summary>
    public const double MinimumCoverage = 0.8;

    /// <summary>The Medium count at which an area needs attention when there are no Highs.</summary>
    public const int MediumCountForAttention = 3;

    public static HealthAssessment Assess(System.Collections.Generic.IReadOnlyList<CheckResult> checks,
        System.DateTimeOffset started, System.DateTimeOffset finished)
    {
        // Areas with no applicable checks are dropped, so they neither appear nor affect Overall.
        // An empty checks list gives no areas, InsufficientData overall and a null index.
        var areas = System.Enum.GetValues<Area>()
            .Select(area => AssessArea(area, checks.Where(c => c.Area == area).ToList()))
            .Where(a => a.ChecksApplicable > 0)
            .ToList();
        var overall = Overall(areas);

        int? index = null;
        int applicable = areas.Sum(a => a.ChecksApplicable);
        if (applicable > 0)
        {
            // Coverage is pooled across areas, not averaged. For example, 9 of 10 in one area and
            // 1 of 2 in another give 10/12, about 0.83, so the index is shown although one area is
            // at 0.5.
            double coverage = (double)areas.Sum(a => a.ChecksRan) / applicable;
            // The floor is inclusive: 8 of 10 run (0.8) shows the index, 7 of 10 does not.
            if (coverage >= MinimumCoverage)
                index = ComputeIndex(areas.SelectMany(a => a.Findings));
        }
        // Checks are stored as given, NotApplicable ones included.
        return new HealthAssessment(started, finished, checks, areas, overall, index);
    }

    /// <summary>Assesses one area from its checks; checks that do not apply are left out.</summary>
    public static AreaAssessment AssessArea(Area area, System.Collections.Generic.IReadOnlyList<CheckResult> checks)
    {
        // NotRun and Failed stay in this list, so they count against coverage.
        var applicable = checks.Where(c => c.Outcome != CheckOutcome.NotApplicable).ToList();
        int ran = applicable.Count(c => c.Outcome == CheckOutcome.Pass || c.Outcome == CheckOutcome.Finding);
        var findings = applicable.SelectMany(c => c.Findings).ToList();
        var status = StatusFor(findings, ran, applicable.Count);
        return new AreaAssessment(area, status, ran, applicable.Count, findings);
    }

    /// <summary>The per-area rule, applied in this order, first match wins. InsufficientData applies
    /// only when there are no findings above Info.</summary>
    public static AreaStatus StatusFor(System.Collections.Generic.IReadOnlyCollection<Finding> findings,
        int ran, int applicable)
    {
        // Order matters: any finding above Info decides the status before coverage is looked at,
        // so a low-coverage area with one Low finding is MinorIssues.
        if (findings.Any(f => f.Severity == Severity.Critical)) return AreaStatus.Critical;
        // Two Mediums and no High fall through to MinorIssues on the next line.
        if (findings.Any(f => f.Severity == Severity.High) ||
            findings.Count(f => f.Severity == Severity.Medium) >= MediumCountForAttention)
            return AreaStatus.NeedsAttention;
        // Info-only findings fall through to the coverage test and can end as NoIssuesFound.
        if (findings.Any(f => f.Severity >= Severity.Low)) return AreaStatus.MinorIssues;
        // For example, 3 of 4 run (0.75) is InsufficientData, and 4 of 5 (0.8) is NoIssuesFound.
        if (applicable == 0 || (double)ran / applicable < MinimumCoverage) return AreaStatus.InsufficientData;
        return AreaStatus.NoIssuesFound;
    }

    /// <summary>
    /// The overall status is the highest-ranked status among the areas, or InsufficientData when
    /// there are none.
    /// </summary>
    public static AreaStatus Overall(System.Collections.Generic.IReadOnlyCollection<AreaAssessment> areas)
        => areas.Count == 0
            ? AreaStatus.InsufficientData
            : areas.Select(a => a.Status).MaxBy(Rank);

    /// <summary>The rank of a status; InsufficientData ranks just above NoIssuesFound.</summary>
    public static int Rank(AreaStatus s) => s switch
    {
        AreaStatus.NoIssuesFound => 0,
        AreaStatus.InsufficientData => 1,
        AreaStatus.MinorIssues => 2,
        AreaStatus.NeedsAttention => 3,
        AreaStatus.Critical => 4,
        _ => 0,
    };

    /// <summary>The advisory index: 100 minus the sum, per rule, of the weight of its worst severity,
    /// floored at zero.</summary>
    public static int ComputeIndex(System.Collections.Generic.IEnumerable<Finding> findings)
    {
        // Only the worst severity per rule counts. A rule with three Mediums and one High deducts
        // 10, not 19, while two rules each Critical deduct 50. Every Severity must have a weight,
        // or the lookup throws.
        int deducted = findings.GroupBy(f => f.RuleId)
            .Sum(g => g.Max(f => IndexWeights[f.Severity]));
        // For example, five Critical rules deduct 125, which floors to 0.
        return System.Math.Max(0, 100 - deducted);
    }

    /// <summary>The plain-language label for an area status, owned here so every screen says it the
    /// same way.</summary>
    public static string Describe(AreaStatus s) => s switch
    {
        AreaStatus.NoIssuesFound => "No issues found",
        AreaStatus.MinorIssues => "Minor issues",
        AreaStatus.NeedsAttention => "Needs attention",
        AreaStatus.Critical => "Critical",
        AreaStatus.InsufficientData => "Insufficient data",
        _ => s.ToString(),
    };

    /// <summary>The index deduction for each severity.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<Severity, int> IndexWeights =
        new System.Collections.Generic.Dictionary<Severity, int>
        {
            [Severity.Critical] = 25,
            [Severity.High] = 10,
            [Severity.Medium] = 3,
            [Severity.Low] = 1,
            [Severity.Info] = 0,
        };

}
