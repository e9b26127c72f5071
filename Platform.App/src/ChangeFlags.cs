namespace Platform.App;

/// <summary>Build-wide switch for the change-making features (clean up, repair, roll back, and every
/// optimization). They are OFF by default: none of them is allowed to change a real PC until it has
/// been validated in a test virtual machine. To switch them on deliberately - only on a PC prepared for
/// that - set the environment variable WIP_ENABLE_CHANGES=1 before starting the app.</summary>
public static class ChangeFlags
{
    /// <summary>Message shown in place of doing the change.</summary>
    public const string OffReason =
        "Switched off in this build: changes to Windows stay disabled until they have been validated in a test " +
        "virtual machine (set WIP_ENABLE_CHANGES=1 only on a test PC).";

    /// <summary>Whether changes may be applied in this run.</summary>
    public static bool ChangesEnabled
        => Environment.GetEnvironmentVariable("WIP_ENABLE_CHANGES") == "1";
}
