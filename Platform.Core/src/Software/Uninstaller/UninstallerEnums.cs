namespace Platform.Core.Software.Uninstaller;

/// <summary>What kind of item a program's footprint consists of.</summary>
public enum FootprintKind
{
    File,
    Folder,
    RegistryKey,
    RegistryValue,
    Service,
    ScheduledTask,
    RunEntry,
    Shortcut,
    BrowserExtension,
}

/// <summary>Where a leftover item was found.</summary>
public enum LeftoverKind { Folder, RegistryKey, RegistryValue, Service, ScheduledTask, Shortcut }

/// <summary>What kind of browser holds an extension folder.</summary>
public enum BrowserKind { Edge, Chrome, Firefox }

/// <summary>
/// How thoroughly leftovers are searched for and removed.
/// </summary>
public enum ScanLevel
{
    /// <summary>The default. Quarantine only: removed items move to the quarantine, nothing is permanently deleted.</summary>
    Safe,

    /// <summary>Quarantine plus a narrow set of confirmed permanent folder deletions.</summary>
    Moderate,

    /// <summary>The most thorough search.</summary>
    Advanced,
}

/// <summary>Severity of a note on a Storage Access Point (SAP) value.</summary>
public enum SapSeverity { Info, Low, Medium, High }

/// <summary>Where a recorded size came from.</summary>
public enum SizeSource
{
    /// <summary>
    /// Unknown is the default value, so a size whose source was never set reads as Unknown rather
    /// than Installer.
    /// </summary>
    Unknown,
    /// <summary>The uninstaller's own recorded size.</summary>
    Installer,
    /// <summary>Measured from the install folder.</summary>
    FolderMeasured,
}

/// <summary>Where a last-use time came from, so the list can say how sure it is.</summary>
public enum LastUsedSource
{
    /// <summary>
    /// Unknown is the default value, so a time with no recorded source reports Unknown.
    /// </summary>
    Unknown,
    /// <summary>Decoded from UserAssist, the per-program execution record.</summary>
    UserAssist,
}

/// <summary>
/// Which filter is applied to the Programs list. The values are set explicitly.
/// </summary>
public enum ProgramFilter
{
    /// <summary>
    /// The numbers are set explicitly. Keep each one when adding or reordering, or a stored number
    /// would map to a different filter.
    /// </summary>
    All = 0,
    RecentlyInstalled = 1,
    Large = 2,
    RarelyUsed = 3,
    StoreApps = 4,
    Broken = 5,
}

/// <summary>What the Programs list is ordered by.</summary>
public enum ProgramSort { Name, Publisher, Size, Installed, LastUsed }

/// <summary>Which removal route a leftover will be offered.</summary>
public enum RemovalRoute { Quarantine, ExportThenDelete, HelperVmPending, NotOffered }
