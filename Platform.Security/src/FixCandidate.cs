namespace Platform.Security;

/// <summary>A proposed fix for one rule: what it changes, on what target, and whether it needs elevation.</summary>
public sealed record FixCandidate(string Id, FixKind Kind, string RuleId, string Title, string Preview, string? Target = null, string? Detail = null, string? AdminReason = null, string? OpenAction = null)
{
    /// <summary>True when the fix has to run with administrator rights.</summary>
    public bool NeedsAdministrator => Kind == FixKind.NeedsAdministrator || AdminReason != null;
}

/// <summary>The result of a single fix.</summary>
public sealed record FixResult(bool Applied, string Message, string? UndoId = null, bool Refused = false);
