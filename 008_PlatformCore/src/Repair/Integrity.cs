using System.Buffers;

namespace Platform.Core.Repair;

/// <summary>
/// Outcome of an integrity check, with Unknown when the check could not decide.
/// </summary>
public enum IntegrityState
{
    Clean,
    Repaired,
    NotRepairable,
    Unknown,
}

/// <summary>
/// EvidenceLine is optional and holds the supporting line when one exists.
/// </summary>
public sealed record IntegrityResult(
    IntegrityState State,
    string Summary,
    string? EvidenceLine);
