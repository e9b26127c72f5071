namespace Platform.Windows.Uninstaller;

using System;
using System.Security;
using Microsoft.Win32;

/// <summary>Readable registry paths such as <c>HKLM\SOFTWARE\…</c>, split and checked.</summary>
public static class RegKeys
{
    /// <summary>
    /// The root may be written short (HKLM) or long (HKEY_LOCAL_MACHINE), in any case. Returns a
    /// null hive for an unknown root; the sub path has no leading or trailing backslash and is
    /// empty for a bare root.
    /// </summary>
    public static (RegistryHive? Hive, string? Sub) Split(string path)
    {
        var trimmed = path.Trim().Trim('\\');
        var slash = trimmed.IndexOf('\\');
        var root = slash < 0 ? trimmed : trimmed[..slash];
        RegistryHive? hive = root.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            "HKCR" or "HKEY_CLASSES_ROOT" => RegistryHive.ClassesRoot,
            "HKU" or "HKEY_USERS" => RegistryHive.Users,
            "HKCC" or "HKEY_CURRENT_CONFIG" => RegistryHive.CurrentConfig,
            _ => null,
        };
        if (hive is null) return (null, null);
        return (hive, slash < 0 ? "" : trimmed[(slash + 1)..].Trim('\\'));
    }

    /// <summary>
    /// The 64-bit view is opened, so a path that spells out WOW6432Node names the 32-bit key.
    /// A key this account may not open still exists and counts as present.
    /// </summary>
    public static bool KeyExists(string readablePath)
    {
        var (hive, sub) = Split(readablePath);
        if (hive is null) return false;
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive.Value, RegistryView.Registry64);
            if (string.IsNullOrEmpty(sub)) return true;
            using var key = root.OpenSubKey(sub);
            return key is not null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
