/*
 * Lists the current user's recorded program launches from Explorer's UserAssist registry area.
 * Each GUID subkey's Count values are passed to UserAssist.Parse, which also gets
 * KnownFolders.Path to resolve folder GUIDs.
 */
using Microsoft.Win32;
using Platform.Core.Software.Uninstaller;

namespace Platform.Windows.Uninstaller;

/// <summary>
/// Reads Explorer's UserAssist counters for the current user: one entry per
/// recorded program launch, parsed by <see cref="UserAssist.Parse"/>.
/// Read-only.
/// </summary>
public static class UserAssistReader
{
    private const string Root = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";

    public static IReadOnlyList<UserAssistEntry> Read()
    {
        var entries = new List<UserAssistEntry>();
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(Root);
            if (root is null) return entries;
            foreach (var guid in root.GetSubKeyNames())
            {
                // GUID subkeys without a Count child are skipped.
                using var count = root.OpenSubKey(guid + @"\Count");
                if (count is null) continue;
                foreach (var name in count.GetValueNames())
                {
                    // A value that is not binary arrives as null, and a null result from Parse is
                    // dropped.
                    var entry = UserAssist.Parse(name, count.GetValue(name) as byte[], KnownFolders.Path);
                    if (entry is not null) entries.Add(entry);
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        // After an access or I/O error, the entries gathered before it are still returned.
        return entries;
    }
}
