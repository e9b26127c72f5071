namespace Platform.Windows;

/// <summary>
/// One Windows service as the Monitor page lists it; ProcessId is 0 when the service is not
/// running or WMI did not report it.
/// </summary>
public sealed record ServiceRow(
    string Name,
    string DisplayName,
    string State,
    string StartMode,
    string? Account,
    int ProcessId,
    string? Path,
    string? Description,
    IReadOnlyList<string> DependsOn,
    IReadOnlyList<string> Dependents,
    bool IsMicrosoft);
