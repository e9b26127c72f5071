using Platform.Core.Software;

namespace Platform.Windows.Uninstaller;

/// <summary>
/// The "Uninstall" key an entry came from, as the readable registry path the
/// backup exporter reads. Shared by the registration backup, the leftover
/// venue and the footprint collector: one derivation, so "the registration's
/// siblings" means the same keys everywhere.
/// </summary>
public static class RegistrationKey
{
    /// <summary>
    /// Returns null for keys without a colon and for sources other than the three registry ones.
    /// Example: Key "ArpUser:Foo" with Source ArpUser gives
    /// HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\Foo.
    /// </summary>
    public static string? Path(InstalledApp app)
    {
        // The entry key is "Source:SubKeyName": the uninstall subkey's own name, not a display name.
        var colon = app.Key.IndexOf(':');
        if (colon < 0) return null;
        // Everything after the first colon is kept, so subkey names that contain colons stay
        // whole.
        var subKey = app.Key[(colon + 1)..];
        return app.Source switch
        {
            AppSource.ArpMachine64 => @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + subKey,
            AppSource.ArpMachine32 => @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + subKey,
            AppSource.ArpUser => @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + subKey,
            _ => null,
        };
    }
}
