namespace Platform.Core.Diagnostics;

/// <summary>Severity of a finding. Totally ordered, and the order is deliberate.</summary>
public enum Severity
{
    /// <summary>No effect on the computer's condition; records what was observed.</summary>
    Info,

    /// <summary>Recorded and explained, never flagged as needing attention.</summary>
    Low,

    /// <summary>A condition worth reviewing. Three or more make an area Needs attention.</summary>
    Medium,

    /// <summary>A significant condition that warrants attention.</summary>
    High,

    /// <summary>Makes its area Critical.</summary>
    Critical,
}

/// <summary>Certainty of a finding, each one equated with plain wording.</summary>
public enum Certainty
{
    Confirmed, // "is", "shows", "fails", "were found"
    Likely, // "probably", "appears to", "is likely"
    Hypothesis, // "may indicate", "could point to", "is not yet explained"
}

/// <summary>Status of one area.</summary>
public enum AreaStatus
{
    NoIssuesFound,
    MinorIssues,
    NeedsAttention,
    Critical,
    /// <summary>
    /// InsufficientData is declared last but ranks just above NoIssuesFound in HealthScoring.Rank,
    /// so compare statuses by Rank, never by their numeric values.
    /// </summary>
    InsufficientData,
}

/// <summary>Outcome of one check. Exactly this set, nothing else.</summary>
public enum CheckOutcome
{
    /// <summary>
    /// Only Pass and Finding count as run. NotApplicable leaves the check out of the count. NotRun
    /// and Failed still count as applicable, so they lower coverage.
    /// </summary>
    Pass,
    Finding,
    NotApplicable,
    NotRun,
    Failed,
}

/// <summary>Where the evidence behind a finding came from.</summary>
public enum EvidenceKind
{
    EventLog,
    Registry,
    File,
    Wmi,
    CommandOutput,
    Metric,
    /// <summary>A live network probe: ping, DNS lookup or HTTP request.</summary>
    Probe,
    /// <summary>An outside service's answer, such as an online hash lookup.</summary>
    Reference,
}

/// <summary>The seven symptom areas, then the two areas of the Repair page's checks.</summary>
public enum Area
{
    /// <summary>
    /// Assess walks areas in this declaration order, so the Areas list of an assessment follows it.
    /// </summary>
    Stability,
    Software,
    Storage,
    Performance,
    Hardware,
    Security,
    Integrity,
    /// <summary>Network checks; only the Repair page runs them.</summary>
    Network,
    /// <summary>Windows Update troubleshooting checks; only the Repair page runs them.</summary>
    TroubleshootingPacks,
}
