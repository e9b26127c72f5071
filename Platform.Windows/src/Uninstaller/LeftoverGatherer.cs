using Microsoft.Win32;
using Platform.Core.Software;
using Platform.Core.Software.Uninstaller;

namespace Platform.Windows.Uninstaller;

/// <summary>
/// Reads the system and produces the raw facts the leftover rules decide about:
/// <see cref="LeftoverScanner"/>, <see cref="AppRegistryKeys"/>,
/// <see cref="ServiceRegistry"/>, <see cref="TaskReader"/> and friends.
/// Read-only, all of it.
///
/// The gathering is the only OS touch here. The judgement happens elsewhere and can
/// be tested without a registry.
/// </summary>
public static class LeftoverGatherer
{
    /// <summary>
    /// Runs the whole gathering on a worker thread; cancellation is checked between the slow
    /// phases, so a cancel lands after the current phase ends. Services and tasks are skipped below
    /// Moderate, and registry value mentions below Advanced.
    /// </summary>
    public static Task<LeftoverInputs> GatherAsync(InstalledApp app, IReadOnlyList<InstalledApp> others,
        ScanLevel level, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Special folders that don't exist on this machine come back as empty strings and are
            // dropped, so the scanner never gets an empty root.
            var roots = new[]
            {
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ApplicationData,
            }.Select(Environment.GetFolderPath).Where(p => p.Length > 0).ToList();

            // What belongs to other programs is not the target's leftover. Every other program's install
            // folder claims its subtree, so the scanner can leave it out.
            var otherAppFolders = others.Where(a => !a.Key.Equals(app.Key, StringComparison.OrdinalIgnoreCase))
                                        .SelectMany(OtherFolders).ToList();

            // Reparse points are filtered out of the child list, so junctions and symlinks are
            // never descended. That keeps the walk free of cycles and out of other volumes.
            var folders = LeftoverScanner.Find(app, roots, windows, Directory.Exists,
                d => Directory.EnumerateDirectories(d).Where(x => (new DirectoryInfo(x).Attributes
                    & FileAttributes.ReparsePoint) == 0), otherAppFolders: otherAppFolders);
            ct.ThrowIfCancellationRequested();

            // Passes the unfiltered list of others. The rules get the target itself among them,
            // unlike the folder scanner, which gets otherAppFolders.
            var keys = AppRegistryKeys.Find(app, others);

            // Services and scheduled tasks are read from the Moderate level up.
            var services = level >= ScanLevel.Moderate
                ? ServiceRegistry.Read().Select(s => new ServiceFact(s.Name, s.Display, s.ImagePath,
                    s.StartMode, (s.Type & 11) != 0)).ToList()
                : new List<ServiceFact>();
            var tasks = level >= ScanLevel.Moderate
                ? TaskReader.Read().Select(t => new TaskFact(t.Name, t.Command)).ToList()
                : new List<TaskFact>();
            ct.ThrowIfCancellationRequested();

            var shortcuts = ReadShortcuts(app);

            // Registry values that mention the install folder are gathered from the Advanced level up only.
            var mentions = level >= ScanLevel.Advanced
                ? RegistryValuesMentioning(app.InstallLocation, ct)
                : Array.Empty<RegistryValueFact>();

            // System infrastructure and shared runtimes: never offered as leftovers.
            var systemClaims = SecurityProducts.Paths().Concat(SharedRuntimeFolders()).ToList();

            // The user profile path is handed over alongside the system claims so the rules can
            // tell a profile-level folder from an app folder.
            return new LeftoverInputs(app, folders, keys, services, tasks, shortcuts, mentions, windows,
                SystemRoots: systemClaims, UserProfile: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }, ct);
    }

    /// <summary>Where the OTHER installed programs live, so their files can be taken off the table
    /// (<see cref="LeftoverScanner"/>): each program's install location, plus the folder of its
    /// uninstaller when that is a rooted path.</summary>
    private static IEnumerable<string> OtherFolders(InstalledApp a)
    {
        var loc = a.InstallLocation;
        // Paths of three characters or fewer, such as "C:\", are never yielded. A drive root
        // claimed as another program's folder would take the whole drive off the table.
        if (loc is { Length: > 3 }) yield return loc;
        var exe = a.Uninstall.Executable;
        // Relative or bare uninstaller names carry no folder, so only rooted paths contribute.
        if (exe is not null && Path.IsPathRooted(exe) && Path.GetDirectoryName(exe) is { } d) yield return d;
    }

    /// <summary>Vendor folders that serve every product: shared runtimes and helpers that a name match
    /// must never offer as one program's leftover. Security products are covered by
    /// <see cref="SecurityProducts.Paths"/>.</summary>
    private static IEnumerable<string> SharedRuntimeFolders()
    {
        // Each known vendor folder is claimed under both Program Files roots. On a 32-bit system
        // ProgramFilesX86 may resolve to the same root, and the duplicate claims are harmless.
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var pf = Environment.GetFolderPath(special);
            if (pf.Length == 0) continue;
            foreach (var tail in new[]
            {
                "Common Files", "dotnet", "Windows Defender", "Windows Defender Advanced Threat Protection",
                "WindowsApps", "Microsoft Visual Studio", "Reference Assemblies", "Windows NT", "Windows Mail",
            }) yield return Path.Combine(pf, tail);
        }
    }

    /// <summary>Every shortcut in the Start menu and desktop folders, with its target and whether that
    /// target still exists.</summary>
    private static IReadOnlyList<ShortcutFact> ReadShortcuts(InstalledApp app)
    {
        var list = new List<ShortcutFact>();
        IEnumerable<string> folders = StartMenu.Roots.Concat(new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        }).Where(f => f.Length > 0 && Directory.Exists(f));

        // IgnoreInaccessible skips folders the user cannot read instead of aborting the walk.
        // AttributesToSkip keeps reparse points from being followed.
        var options = new EnumerationOptions { RecurseSubdirectories = true,
            IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var folder in folders)
            foreach (var link in Directory.EnumerateFiles(folder, "*.lnk", options))
            {
                var target = StartMenu.Target(link);
                // Exists is false when the target is null or gone, which marks the shortcut as
                // dangling.
                list.Add(new ShortcutFact(link, target, target is not null
                    && (File.Exists(target) || Directory.Exists(target))));
            }
        return list;
    }

    /// <summary>String values under a few registry areas that mention the install folder (at most 200).
    /// These are decided case by case, never wholesale.</summary>
    private static IReadOnlyList<RegistryValueFact> RegistryValuesMentioning(string folder, CancellationToken ct)
    {
        var found = new List<RegistryValueFact>();
        // An empty or drive-root install folder would match almost every value, so no search runs.
        // The trailing backslash is trimmed so "C:\App\" still matches values that contain
        // "C:\App".
        if (folder is null || folder.Length <= 3) return found;
        var needle = folder.TrimEnd('\\');

        // Recursion is bounded by depth, where 0 means the key's own values only. Access and IO
        // errors drop just that subtree.
        void Scan(RegistryKey root, string label, string sub, int depth)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var key = root.OpenSubKey(sub);
                if (key is null) return;
                foreach (var name in key.GetValueNames())
                {
                    var value = key.GetValue(name) switch
                    {
                        string s => s,
                        string[] arr => string.Join(";", arr),
                        _ => null,
                    };
                    // Matches past 200 are still examined but no longer recorded. The walk itself
                    // keeps running until the depth limit is reached.
                    if (value is not null && value.Contains(needle, StringComparison.OrdinalIgnoreCase)
                        && found.Count < 200)
                        found.Add(new RegistryValueFact(label + "\\" + sub, name.Length == 0 ? "(Default)" : name, value));
                }
                if (depth <= 0) return;
                // Child names come from this key and are re-opened from the root by their full
                // path.
                foreach (var child in key.GetSubKeyNames()) Scan(root, label, sub + "\\" + child, depth - 1);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }

        // App Paths and the keys one level below them.
        Scan(Registry.CurrentUser, "HKCU", @"Software\Microsoft\Windows\CurrentVersion\App Paths", 1);
        Scan(Registry.LocalMachine, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", 1);
        Scan(Registry.LocalMachine, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders", 0);
        // Per-user settings, two levels below Software.
        Scan(Registry.CurrentUser, "HKCU", @"Software", 2);
        return found;
    }
}
