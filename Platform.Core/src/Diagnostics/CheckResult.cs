namespace Platform.Core.Diagnostics;

/// <summary>Structured outcome of a health check.</summary>
public sealed record CheckResult(
    string CheckId,
    Area Area,
    string Name,
    CheckOutcome Outcome,
    IReadOnlyList<Finding> Findings,
    string? Reason = null)
{
    /// <summary>Pass result with no findings.</summary>
    public static CheckResult Pass(string id, Area area, string name) =>
        new(id, area, name, CheckOutcome.Pass, []);

    /// <summary>Check not applicable to this machine.</summary>
    public static CheckResult NotApplicable(string id, Area area, string name, string reason) =>
        new(id, area, name, CheckOutcome.NotApplicable, [], reason);

    /// <summary>Check could not run.</summary>
    public static CheckResult NotRun(string id, Area area, string name, string reason) =>
        new(id, area, name, CheckOutcome.NotRun, [], reason);

    /// <summary>Check failed unexpectedly.</summary>
    public static CheckResult Failed(string id, Area area, string name, string error) =>
        new(id, area, name, CheckOutcome.Failed, [], error);

    /// <summary>Build a result from produced findings.</summary>
    public static CheckResult FromFindings(string id, Area area, string name, IReadOnlyList<Finding> findings) =>
        findings.Count > 0 ? new(id, area, name, CheckOutcome.Finding, findings) : Pass(id, area, name);
}
