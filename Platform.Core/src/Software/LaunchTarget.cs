namespace Platform.Core.Software;

/// <summary>
/// What the operator's Open does for one app, and why. Built from facts the installer recorded, never from matching a
/// name.
/// </summary>
public sealed record LaunchTarget(LaunchKind Kind, string? Target, string Reason);
