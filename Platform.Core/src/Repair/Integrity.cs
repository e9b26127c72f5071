/*
 * Holds one integrity check outcome: a state, a summary and an optional evidence line.
 */
namespace Platform.Core.Repair;

public sealed record IntegrityResult(
    IntegrityState State,
    string Summary,
    string? EvidenceLine);
