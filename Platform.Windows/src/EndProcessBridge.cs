namespace Platform.Windows;

/// <summary>
/// The numeric values are fixed so they keep their meaning wherever the mode is passed as a number.
/// </summary>
public enum EndMode { Polite = 0, Force = 1, Tree = 2 }

public enum EndOutcome
{
    Ended = 0,
    StillRunning = 1,
    NoWindowToClose = 2,
    Refused = 3,
    AlreadyExited = 4,
    Failed = 5,
}

/// <summary>What an end request did; EndedPids lists only the processes that were ended.</summary>
public sealed record EndResult(EndOutcome Outcome, string Message, IReadOnlyList<int> EndedPids);

/// <summary>
/// Values are fixed; StartupRefs maps every location it does not name to the all-users startup
/// folder.
/// </summary>
public enum StartupLocation
{
    RunHkcu = 0,
    RunHklm64 = 1,
    RunHklm32 = 2,
    StartupFolderUser = 3,
    StartupFolderCommon = 4,
}
