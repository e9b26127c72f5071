using Microsoft.Win32;
using Platform.Core.Software;
using Platform.Core.Software.Uninstaller;

namespace Platform.Windows.Uninstaller;

/// <summary>
/// `HKCU\Software\XAMPP Control Panel` when the program left a settings key
/// named after itself; the other side of a leftover's evidence, which the
/// scanner cannot collect. The decision is pure
/// (<see cref="RegistryLeftoverRules"/>); this is the enumeration it runs on.
/// </summary>
public static class AppRegistryKeys
{
    /// <summary>
    /// The same key can surface from more than one view, such as on a 32-bit OS where both views
    /// resolve alike. Results are de-duplicated case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> Find(InstalledApp app, IEnumerable<InstalledApp> others)
    {
        var found = new List<string>();

        // Both views of the machine hive: 32-bit installers write below WOW6432Node.
        foreach (var (hive, view, display) in new[]
        {
            (RegistryHive.CurrentUser, RegistryView.Registry64, @"HKCU\Software"),
            (RegistryHive.LocalMachine, RegistryView.Registry64, @"HKLM\SOFTWARE"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, @"HKLM\SOFTWARE\WOW6432Node"),
        })
        {
            // A 32-bit OS has no WOW6432Node; both views open the same hive there.
            if (view == RegistryView.Registry32 && !Environment.Is64BitOperatingSystem) continue;
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var software = baseKey.OpenSubKey(@"Software");
                if (software is null) continue;
                var names = software.GetSubKeyNames();
                foreach (var verdict in RegistryLeftoverRules.CandidateKeys(app, others, names,
                             publisherKey =>
                             {
                                 // Callback used by the rules to list a publisher's subkeys. An
                                 // unreadable or missing publisher key yields an empty list.
                                 using var publisher = software.OpenSubKey(publisherKey);
                                 return publisher?.GetSubKeyNames() ?? Array.Empty<string>();
                             }))
                    found.Add($"{display}\\{verdict}");
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        // Order follows first appearance: HKCU first, then the 64-bit and then the 32-bit machine
        // view.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
