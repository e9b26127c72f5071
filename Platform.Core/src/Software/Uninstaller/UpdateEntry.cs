namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// One installed update, from the Windows-update list or the program-update list.
/// </summary>
/// <param name="Name">What to show.</param>
/// <param name="Kb">The normalised KB number, or null when there is none.</param>
/// <param name="Parent">The program the update belongs to, when recorded.</param>
/// <param name="InstalledOn">When it was installed, when known.</param>
/// <param name="Source">Which listing the row came from.</param>
public sealed record UpdateEntry(
    string Name,
    string? Kb,
    string? Parent,
    DateOnly? InstalledOn,
    string Source);
