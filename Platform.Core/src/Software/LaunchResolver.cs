using System;
using System.IO;
using System.Linq;

namespace Platform.Core.Software;

/// <summary>
/// Stateless; every decision reads only the record and the injected file check, so the same inputs
/// always give the same target.
/// </summary>
public static class LaunchResolver
{
    /// <summary>
    /// A recorded DisplayIcon that names the uninstaller or setup program opens nothing useful. Compared by file
    /// name, ignoring case, because vendors write UNINSTALL.exe, Uninstall.exe and unins000.exe.
    /// </summary>
    private static readonly string[] NotLaunchers =
        ["unins", "uninst", "uninstall", "setup", "install", "update", "msiexec", "helper", "crashpad", "maintenancetool"];

    /// <summary>
    /// Opens the app the way its package system recorded it. A store package's identity and an installer's recorded
    /// program are facts, so there is no name to guess at. Otherwise the program the uninstall entry names, when that
    /// program is not the uninstaller and still exists, else the app's Start-menu shortcut. fileExists is injected so
    /// tests can stand in for the disk.
    /// </summary>
    public static LaunchTarget Resolve(InstalledApp app, Func<string, bool> fileExists)
    {
        if (app.Source == AppSource.Store)
        {
            // A store package is never checked against the disk or the shortcut: its identity is
            // the only way it opens.
            return !string.IsNullOrEmpty(app.AppUserModelId)
                ? new LaunchTarget(LaunchKind.StoreApp, app.AppUserModelId, "Opens the Store app.")
                : new LaunchTarget(LaunchKind.None, null, "This package has no app entry to open (it may be a component or extension).");
        }

        // The icon's program wins over the shortcut because it is what the installer itself
        // recorded.
        var fromIcon = FromDisplayIcon(app, fileExists);
        if (fromIcon.Kind != LaunchKind.None)
            return fromIcon;

        if (!string.IsNullOrEmpty(app.StartMenuShortcut) && fileExists(app.StartMenuShortcut!))
            return new LaunchTarget(LaunchKind.Shortcut, app.StartMenuShortcut, "Opens the app's Start-menu shortcut.");

        // Returning fromIcon keeps its Reason; its Kind is None here, so the caller still sees
        // nothing to open.
        return fromIcon; // the specific reason why the icon wasn't usable, which is more useful than a generic "no program found"
    }

    private static LaunchTarget FromDisplayIcon(InstalledApp app, Func<string, bool> fileExists)
    {
        string? path = IconPath(app.DisplayIcon);
        if (path is null)
            return new LaunchTarget(LaunchKind.None, null, "No launcher recorded by the installer. Open it from the Start menu.");

        // DisplayIcon is sometimes the uninstaller, a setup program, or an installer component. Matched on what it names,
        // not where it lives: Epic writes FortniteLauncher (the game launcher) next to UnrealEditorFortnite
        // (developer tooling) in the same folder, and the difference is only in the file name.
        string file = Path.GetFileNameWithoutExtension(path);
        // Substring match, so "unins000" and "UninstallHelper" both hit; any program whose name
        // merely contains "update" or "helper" is also refused.
        if (NotLaunchers.Any(n => file.Contains(n, StringComparison.OrdinalIgnoreCase)))
            return new LaunchTarget(LaunchKind.None, null, "The installer only recorded its uninstaller or setup program. Open the app from the Start menu.");

        // A path that climbs out of the folder the publisher already registered is not the app. Epic points DisplayIcon
        // at the engine install (..\..\..\Engine\...) while InstallLocation is the launcher's own folder, and opening
        // that from here runs in the wrong working directory.
        // Checked before the existence check so the reason names what was wrong, not just that the file was missing.
        string? installLocation = app.InstallLocation;
        // With no InstallLocation the containment check is skipped and only the name and existence
        // checks apply.
        if (!string.IsNullOrEmpty(installLocation))
        {
            string full, folder;
            try
            {
                full = Path.GetFullPath(path);
                // The trailing backslash stops "C:\App" from counting "C:\AppData\x.exe" as
                // inside; TrimEnd first avoids a doubled separator.
                folder = Path.GetFullPath(installLocation).TrimEnd('\\') + "\\";
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // GetFullPath throws on malformed input; that is reported as a reason, not
                // propagated.
                return new LaunchTarget(LaunchKind.None, null, "The recorded launcher path is not valid.");
            }
            // Compared after GetFullPath, so ".." segments are resolved: "C:\G\L\..\..\E\x.exe"
            // becomes "C:\E\x.exe" and fails against "C:\G\L\".
            if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                return new LaunchTarget(LaunchKind.None, null, "The recorded launcher is outside the app's install folder, so it is not opened from here.");
        }

        // Names a program that does not exist anymore. Common: the app was half-removed, or the path is current-user.
        if (!fileExists(path))
            return new LaunchTarget(LaunchKind.None, null, "The recorded launcher file no longer exists. The app may be damaged or partly removed.");

        // Only reached for a rooted .exe that passed the name, folder and existence checks.
        return new LaunchTarget(LaunchKind.Executable, path, "Opens the program recorded by its installer.");
    }

    /// <summary>
    /// DisplayIcon values: "C:\Prog\app.exe,0", "\"C:\Prog\app.exe\"", "C:\Prog\app.exe,0" with spaces, or just an .ico.
    /// Returns the file path with the icon index and quotes removed, or null if it is not a program.
    /// </summary>
    public static string? IconPath(string? displayIcon)
    {
        // Null, empty and whitespace-only all mean no program.
        if (string.IsNullOrWhiteSpace(displayIcon))
            return null;

        string s = displayIcon.Trim();

        // ",index" only counts when what follows is a number, so a path that legitimately contains a comma survives.
        int comma = s.LastIndexOf(',');
        // "C:\a,b\app.exe" keeps its comma because "b\app.exe" is not a number; "C:\app.exe,-101"
        // drops ",-101".
        if (comma > 0 && int.TryParse(s[(comma + 1)..].Trim(), out _))
            s = s[..comma];

        // Quotes are removed after the index, so "\"C:\app.exe\",0" becomes C:\app.exe.
        s = s.Trim().Trim('"');

        // %SystemRoot%\... is a recorded value on real machines, and File.Exists does not expand it; Environment does.
        if (s.Contains('%'))
            s = Environment.ExpandEnvironmentVariables(s);

        // Only a .exe is opened or checked against the disk. An .ico, or anything else, means there is no program, so
        // the caller falls back to the Start-menu shortcut instead of reporting a program that does not exist.
        if (!s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return null;

        // Rejected here so later path calls on this value do not throw.
        if (s.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return null;

        // A bare file name only resolves against the working directory, which for app use means the tool's folder: a
        // relative value would check and open the wrong program.
        return Path.IsPathRooted(s) ? s : null;
    }

    /// <summary>True when the program's file name marks it as an uninstaller, setup program or helper.</summary>
    internal static bool IsNotLauncher(string exePath) =>
        NotLaunchers.Any(n => Path.GetFileNameWithoutExtension(exePath).Contains(n, StringComparison.OrdinalIgnoreCase));
}
