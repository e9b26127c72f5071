namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// One thing an application leaves on the machine: a file, folder, registry entry, service, scheduled task,
/// startup entry, shortcut or browser extension, with an optional detail and size.
/// </summary>
public sealed record FootprintItem(FootprintKind Kind, string Id, string? Detail = null, long? Size = null)
{
    /// <summary>What this kind of thing is, in plain language, for showing to the user.</summary>
    public string Label => Kind switch
    {
        FootprintKind.File => "File",
        FootprintKind.Folder => "Folder",
        FootprintKind.RegistryKey => "Registry key",
        FootprintKind.RegistryValue => "Registry value",
        FootprintKind.Service => "Service",
        FootprintKind.ScheduledTask => "Scheduled task",
        FootprintKind.RunEntry => "Startup entry",
        FootprintKind.Shortcut => "Shortcut",
        FootprintKind.BrowserExtension => "Browser extension",
        _ => Kind.ToString(),
    };
}
