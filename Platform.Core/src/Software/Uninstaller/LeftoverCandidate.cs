namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Declared from most to least certain.
/// </summary>
public enum LeftoverConfidence
{
    High,
    Probable,
    Medium,
    Low
}

/// <summary>One leftover the scanner found, with why it is believed to belong to the product and how it would be removed.</summary>
/// <param name="Detail">A plain sentence for <em>this</em> row.</param>
public sealed record LeftoverCandidate(
    LeftoverKind Kind,
    string Target,
    LeftoverConfidence Confidence,
    string Reason,
    string Detail,
    long? Size,
    ScanLevel Level,
    RemovalRoute Route)
{
    /// <summary>A display label for the kind.</summary>
    public string KindLabel => Kind switch
    {
        LeftoverKind.Folder => "Files & folders",
        LeftoverKind.RegistryKey => "Registry",
        LeftoverKind.RegistryValue => "Registry value",
        LeftoverKind.Service => "Services",
        LeftoverKind.ScheduledTask => "Scheduled tasks",
        LeftoverKind.Shortcut => "Shortcuts",
        _ => Kind.ToString()
    };

    /// <summary>What the route will do, in one sentence.</summary>
    public string RouteText => Route switch
    {
        RemovalRoute.Quarantine => "Moved to quarantine (restorable).",
        RemovalRoute.ExportThenDelete => "Exported to a .reg file first, then deleted (restorable by importing the file).",
        RemovalRoute.HelperVmPending => "Needs the elevated helper: VM-verify pending.",
        _ => "Listed only: removing this kind of item is not built yet."
    };
}
