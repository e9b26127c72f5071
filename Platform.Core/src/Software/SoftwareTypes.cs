namespace Platform.Core.Software;

/// <summary>Where an installed program's entry was read from.</summary>
public enum AppSource
{
    ArpMachine64,
    ArpMachine32,
    ArpUser,
    MsiHidden,
    Store,
}

/// <summary>How a program can be started.</summary>
public enum LaunchKind
{
    None,
    StoreApp,
    Executable,
    Shortcut,
}

/// <summary>How sure the match of a leftover to its program is.</summary>
public enum LeftoverConfidence
{
    /// <summary>
    /// Declared strongest first, so High has the lowest numeric value and a greater value means
    /// less confidence, unlike Severity.
    /// </summary>
    High,
    Medium,
    Low,
}

/// <summary>How a program's uninstall command is run.</summary>
public enum UninstallKind
{
    None,
    Msi,
    Executable,
    StorePackage,
    Unparseable,
}
