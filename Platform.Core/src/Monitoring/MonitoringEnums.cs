namespace Platform.Core.Monitoring;

/// <summary>
/// The closed classification of a protected object.
/// </summary>
public enum ProtectionCategory
{
    /// <summary>No protected object was hit.</summary>
    None,

    /// <summary>Necessary for Windows to start or operate.</summary>
    WindowsCore,

    /// <summary>Services that keep the computer safe and updated.</summary>
    Security,

    /// <summary>The user's assistive technology.</summary>
    Accessibility,

    /// <summary>The remote session the user is working in.</summary>
    RemoteSession,

    /// <summary>A database.</summary>
    Database,

    /// <summary>This suite itself and its support software.</summary>
    Self,

    /// <summary>Added by the user.</summary>
    UserAdded,

    /// <summary>A risk signal stood alone with nothing higher applying.</summary>
    Suspicious,

    /// <summary>It could not be accessed.</summary>
    NoAccess,
}

/// <summary>
/// The state of a file's Authenticode signature. Unavailable answers a machine that cannot run the
/// check at all, which is held distinct from a checked negative because "cannot check" must not read
/// as "unsigned".
/// </summary>
public enum SignatureState
{
    /// <summary>The signature verified.</summary>
    Valid,

    /// <summary>The check ran and the image carries no embedded signature.</summary>
    Unsigned,

    /// <summary>The embedded signature is present but invalid, expired, untrusted, or revoked.</summary>
    Invalid,

    /// <summary>No path to check.</summary>
    NotChecked,

    /// <summary>The machine cannot run the check.</summary>
    Unavailable,
}
