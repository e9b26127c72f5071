using System.Linq;
using System.Text.Json.Serialization;

namespace Platform.Core.Diagnostics;

/// <summary>Status of one area together with the checks and findings behind it.</summary>
public sealed record AreaAssessment(
    Area Area,
    AreaStatus Status,
    int ChecksRan,
    int ChecksApplicable,
    System.Collections.Generic.IReadOnlyList<Finding> Findings)
{
    // Computed rather than stored, so it cannot drift from its inputs.
    [JsonIgnore]
    public double Coverage => ChecksApplicable == 0 ? 0.0 : (double)ChecksRan / ChecksApplicable;
}

/// <summary>A whole assessment, carrying everything a screen needs to say what it checked and what it did not.</summary>
public sealed record HealthAssessment(
    System.DateTimeOffset StartedAt,
    System.DateTimeOffset FinishedAt,
    System.Collections.Generic.IReadOnlyList<CheckResult> Checks,
    System.Collections.Generic.IReadOnlyList<AreaAssessment> Areas,
    AreaStatus Overall,
    int? Index)
{
    // Every finding across all areas.
    [JsonIgnore]
    public System.Collections.Generic.IEnumerable<Finding> AllFindings
        => Areas.SelectMany(a => a.Findings);

    // The sums the summary line needs.
    [JsonIgnore]
    public int ChecksRan => Areas.Sum(a => a.ChecksRan);

    /// <summary>
    /// Includes NotRun and Failed checks but not NotApplicable ones. Neither sum is serialized;
    /// both are rebuilt from Areas after deserialization.
    /// </summary>
    [JsonIgnore]
    public int ChecksApplicable => Areas.Sum(a => a.ChecksApplicable);
}
