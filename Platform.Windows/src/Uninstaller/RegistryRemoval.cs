using Microsoft.Win32;
using Platform.Core.RegistryTools;

namespace Platform.Windows.Uninstaller;

/// <summary>
/// Delete a registry key, but only after it has been saved to a <c>.reg</c> file first.
///
/// A settings key may be shared with other products of the same publisher, so
/// any deletion must be reversible: the selected key is exported with
/// <see cref="RegistryAuditor.ExportAsync"/>, and the deletion happens only when
/// the export succeeded. The undo is a double-click on the saved file.
/// </summary>
public static class RegistryRemoval
{
    /// <summary>Only keys that are *under* HKCU\Software can be removed here.
    /// Returns (ok, message, savedFile path).</summary>
    public static async Task<(bool ok, string message, string? file)> ExportThenDeleteAsync(
        string keyPath, string exportFolder, CancellationToken ct = default)
    {
        // The sub path must contain a backslash, so it is at least two levels deep. A bare
        // "Software" is refused, and only keys below it pass.
        var (hive, sub) = RegKeys.Split(keyPath);
        if (hive != RegistryHive.CurrentUser || string.IsNullOrEmpty(sub)
            || sub.Count(c => c == '\\') < 1 || !RegistryPaths.IsValidKey(keyPath))
            return (false, "Only keys below HKEY_CURRENT_USER\\Software\\<publisher> or \\<program> are removed here.", null);

        // Not "everything under HKCU" either: only the Software branch.
        if (!sub.StartsWith(@"Software\", StringComparison.OrdinalIgnoreCase))
            return (false, "Only keys under HKCU\\Software are removed here.", null);

        // The name has a second-resolution timestamp plus six hex characters of a new GUID, so two
        // exports within the same second still get distinct files.
        Directory.CreateDirectory(exportFolder);
        var file = Path.Combine(exportFolder,
            $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.reg");

        var (ok, msg) = await RegistryAuditor.ExportAsync(keyPath, file, ct);
        // Deletion is gated on a successful export; a failed export never deletes anything.
        if (!ok) return (false, "Not deleted, because the export failed: " + msg, null);

        // A missing key counts as success, so repeating the call after a partial run does not
        // fail.
        try { Registry.CurrentUser.DeleteSubKeyTree(sub, throwOnMissingSubKey: false); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // The export file is still returned, so the caller can point to the backup even though
            // the key remains.
            return (false, "Exported but could not delete: " + ex.Message, file);
        }
        return (true, "Exported, then deleted.", file);
    }
}
