using Platform.Core.Diagnostics;

namespace Platform.Security;

/// <summary>The full result of one scan: when it ran, what each check reported, and what that
/// means overall.</summary>
/// <param name="At">When this scan finished.</param>
/// <param name="Checks">Everything that was checked.</param>
public sealed record ThreatReport(DateTimeOffset At, IReadOnlyList<CheckResult> Checks)
{
  /// <summary>Every <see cref="Platform.Core.Diagnostics.Finding"/> from every check, flattened.
  /// This is what a caller usually wants if it only cares about "what should I do".</summary>
  public IEnumerable<Finding> Findings => Checks.SelectMany(c => c.Findings);

  /// <summary>The overall answer a caller takes at a glance.</summary>
  /// <remarks>
  /// "I could not tell" must never be reported as "all clear". A report where the key check
  /// could not run is an <see cref="ThreatVerdict.Unknown"/> report, however quiet the rest of
  /// it looks.
  /// </remarks>
  public ThreatVerdict Verdict
  {
    get
    {
      var keyCheck = Checks.FirstOrDefault(c => c.CheckId == "THR-001");
      // This runs before the key-check test, so a serious finding gives AtRisk even when THR-001
      // is absent or could not run. Moving it below would hide real risk behind Unknown.
      if (Findings.Any(f => f.Severity >= Severity.High)) return ThreatVerdict.AtRisk;
      // A report with no THR-001 result at all counts the same as one whose check was blocked or
      // unavailable.
      if (keyCheck is null || keyCheck.Outcome is CheckOutcome.NotRun or CheckOutcome.Failed) return ThreatVerdict.Unknown;
      // Only Low or Medium findings lead to Review. A finding of any other severity below High
      // still leaves the report Protected.
      if (!Findings.Any(f => f.Severity is Severity.Low or Severity.Medium)) return ThreatVerdict.Protected;
      return ThreatVerdict.Review;
    }
  }

  /// <summary>A one-line summary, suitable for a header or a system-tray toast.</summary>
  public string Headline => Verdict switch
  {
    ThreatVerdict.AtRisk => "Action needed",
    ThreatVerdict.Review => "Protected, with items to review",
    ThreatVerdict.Protected => "Protected",
    _ => "Protection status unknown"
  };

  /// <summary>How many checks produced evidence, after subtracting the ones that could not run.
  /// Shown alongside <see cref="Headline"/> so the denominator is never hidden.</summary>
  public int ChecksRan => Checks.Count(c => c.Outcome is CheckOutcome.Pass or CheckOutcome.Finding);
}
