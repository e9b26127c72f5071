namespace Platform.Windows;

using Platform.Core.Software;

/// <summary>One discovery pass: the applications found and what the walk could not read.</summary>
public sealed record DiscoveryResult(IReadOnlyList<InstalledApp> Apps, IReadOnlyList<string> SourceErrors);
