namespace Platform.Core.Repair;

/// <summary>The state of the Windows component store or system files, before or after a repair.</summary>
public enum IntegrityState
{
    Healthy,
    Damaged,
    Repaired,
    PartlyRepaired,
    NotRepairable,
    /// <summary>
    /// Shares its name with RepairOutcome.NeedsRestart but belongs to a separate type; moving
    /// between the two enums needs an explicit mapping.
    /// </summary>
    NeedsRestart,
    Failed,
    Unknown,
}

/// <summary>
/// What an attempt to repair the computer achieved. Kept apart from CheckOutcome, which describes
/// an observation rather than the result of a change.
/// </summary>
public enum RepairOutcome
{
    Resolved, // the repair ran and restored health
    PartiallyResolved, // the repair ran, restored something, and more damage remains
    Unresolved, // the repair ran and the computer is still damaged
    NeedsRestart, // the repair needs a restart to finish
    Cancelled, // the user cancelled
    Failed, // the run did not complete
}
