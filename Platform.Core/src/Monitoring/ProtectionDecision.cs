namespace Platform.Core.Monitoring;

/// <summary>
/// Whether a process may be ended, and why not (if not).
/// </summary>
public sealed record ProtectionDecision(bool CanEnd, ProtectionCategory Category, string Reason)
{
    /// <summary>
    /// Single shared "may end" result with no category and an empty reason.
    /// </summary>
    public static readonly ProtectionDecision Allowed = new(true, ProtectionCategory.None, "");
}
