namespace Platform.Windows;

/// <summary>
/// One program that starts at sign-in. <see cref="CanToggle"/> is true only for the per-user
/// locations <see cref="StartupInventory.SetUserItemEnabled"/> accepts; <see cref="ToggleNote"/>
/// says why the others are not switched here.
/// </summary>
public sealed record StartupItem(
    string Name,
    string Command,
    string? TargetPath,
    string? Publisher,
    bool Enabled,
    StartupLocation Location,
    string Category,
    bool CanToggle,
    string ToggleNote);
