using Platform.Core.Diagnostics;
using Platform.Core.Inventory;

namespace Platform.Core.Preparation;

/// <summary>
/// Everything the preparation checklist needs from the machine, gathered in one place.
///
/// Kept deliberately small: the system profile, stability (the most recent assessment), update
/// and security state, driver/device problems, installed app and enabled startup item counts,
/// and the last boot time.
/// </summary>
public sealed record ReadinessFacts(
    SystemProfile System,
    HealthAssessment Health,
    UpdateStatus Updates,
    SecurityStatus Security,
    IReadOnlyList<DeviceProblem> Devices,
    int? InstalledApps,
    int? EnabledStartupItems,
    double? LastBootSeconds,
    DateTimeOffset At);
