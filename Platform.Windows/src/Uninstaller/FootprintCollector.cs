/*
 * Builds a list of everything on the machine that belongs to one installed app. It gathers the
 * registration key, settings keys from AppRegistryKeys, the install folder and, on request, its
 * files up to a ceiling. It also adds services, scheduled tasks and Run values whose commands
 * point into that folder, plus matching shortcuts. Shortcut and task lists are kept in instance
 * fields for two minutes, so calls on the same instance reuse them.
 */
using Microsoft.Win32;
using Platform.Core.Software;
using Platform.Core.Software.Uninstaller;

namespace Platform.Windows.Uninstaller;

/// <summary>
/// Collects an app's footprint: its registrations, its install folder, the
/// scheduled tasks, services and Run values that point into it, and its
/// shortcuts. Read-only, with a file ceiling so a very large folder cannot
/// stall the listing.
/// </summary>
public sealed class FootprintCollector
{
    /// <summary>
    /// Null means "not read yet"; a cached empty list still counts as read until the TTL expires.
    /// </summary>
    private IReadOnlyList<StartMenuShortcut>? _shortcuts;
    private IReadOnlyList<(string Name, string Command)>? _tasks;
    /// <summary>
    /// Stamped only when a collection reaches its end, so the two-minute window counts from the
    /// last completed run.
    /// </summary>
    private DateTime _cachedAt;

    public Task<FootprintSnapshot> CollectAsync(InstalledApp app, string kind, bool includeFiles,
        IEnumerable<InstalledApp> others, CancellationToken ct = default) => Task.Run(() =>
    {
        // Shortcut and scheduler reads are the slow parts and stay put within
        // the TTL: a preview followed by an uninstall gathers twice.
        if (DateTime.UtcNow - _cachedAt > TimeSpan.FromMinutes(2)) { _shortcuts = null; _tasks = null; }

        var items = new List<FootprintItem>();
        var truncated = false;

        var installLocation = app.InstallLocation;
        // A path of three characters or fewer, such as "C:\", never counts as the install folder,
        // so a drive root cannot make every file on it part of the footprint.
        var folder = installLocation is { Length: > 3 } && Directory.Exists(installLocation) ? installLocation : null;
        var registrationKey = RegistrationKey.Path(app);
        if (registrationKey is not null && RegKeys.KeyExists(registrationKey))
            items.Add(new FootprintItem(FootprintKind.RegistryKey, registrationKey,
                "Uninstall registration", null));

        foreach (var key in AppRegistryKeys.Find(app, others))
            items.Add(new FootprintItem(FootprintKind.RegistryKey, key, "Settings key named after the program", null));

        if (folder is not null)
        {
            // Normalized so the path has no trailing separator: "C:\App\" is listed as "C:\App".
            items.Add(new FootprintItem(FootprintKind.Folder, Path.GetFullPath(folder).TrimEnd('\\'),
                "Install folder recorded by the installer", null));
            // Only the file walk can set the truncated flag; without includeFiles it stays false.
            if (includeFiles) truncated = AddFiles(folder, items, ct);
        }
        ct.ThrowIfCancellationRequested();

        // Services, tasks and Run values whose command points into the install folder.
        foreach (var service in ServiceRegistry.Read().Where(s => Footprints.IsInside(Footprints.CommandTarget(s.ImagePath), folder)))
            items.Add(new FootprintItem(FootprintKind.Service, service.Name,
                service.Display + " · " + service.StartMode, null));
        // Tasks() reuses the cached scheduler read when it is within the TTL.
        foreach (var task in Tasks().Where(t => Footprints.IsInside(Footprints.CommandTarget(t.Command), folder)))
            items.Add(new FootprintItem(FootprintKind.ScheduledTask, task.Name, task.Command, null));
        foreach (var run in RunEntries.Read().Where(r => Footprints.IsInside(Footprints.CommandTarget(r.Command), folder)))
            items.Add(new FootprintItem(FootprintKind.RunEntry, run.Id, run.Command, null));

        // Shortcuts: what the installer registered, plus siblings that point
        // into the folder or reuse the program's name.
        var normalized = StartMenuMatcher.Normalize(app.Name);
        foreach (var link in Shortcuts())
        {
            var into = Footprints.IsInside(link.TargetPath, folder);
            var registered = app.StartMenuShortcut is not null
                && app.StartMenuShortcut.Equals(link.LinkPath, StringComparison.OrdinalIgnoreCase);
            // Names under three normalized characters are not matched by name, so a short program
            // name cannot pull in unrelated shortcuts.
            var named = normalized.Length >= 3 && StartMenuMatcher.Normalize(link.Name) == normalized;
            // A shortcut is listed when any of the three tests holds: its target is inside the
            // folder, it is the registered shortcut, or its name matches.
            if (!into && !registered && !named) continue;
            items.Add(new FootprintItem(FootprintKind.Shortcut, link.LinkPath,
                link.TargetPath, null));
        }

        _cachedAt = DateTime.UtcNow;
        return new FootprintSnapshot(app.Key, app.Name, kind, DateTimeOffset.UtcNow, items, truncated);
    }, ct);

    /// <summary>True when the file ceiling was hit before the walk finished.</summary>
    private static bool AddFiles(string folder, List<FootprintItem> items, CancellationToken ct)
    {
        var count = 0;
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = pending.Pop();
            try
            {
                foreach (var entry in new DirectoryInfo(current).EnumerateFileSystemInfos())
                {
                    // Skipping junctions and symlinks keeps the walk from looping or leaving the
                    // folder.
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; // never followed
                    if (entry is FileInfo file)
                    {
                        // Counts before adding, so at most MaxFiles file items are added. If
                        // MaxFiles were 5, the sixth file returns true with five items already
                        // listed.
                        if (++count > FootprintSnapshot.MaxFiles) return true;
                        items.Add(new FootprintItem(FootprintKind.File, file.FullName, null, file.Length));
                    }
                    else pending.Push(entry.FullName);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                or System.Security.SecurityException) { /* protected subtree: skipped */ }
        }
        // Subtrees skipped for access errors do not set truncated; only the ceiling does.
        return false;
    }

    private IReadOnlyList<StartMenuShortcut> Shortcuts()
    {
        if (_shortcuts is not null) return _shortcuts;
        var list = new List<StartMenuShortcut>();
        // If the Start menu read fails, the list continues with desktop shortcuts only.
        try { list.AddRange(StartMenu.ReadShortcuts(CancellationToken.None)); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or IOException
            or UnauthorizedAccessException) { }
        foreach (var folder in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        })
            if (folder.Length > 0 && Directory.Exists(folder))
                try
                {
                    // Only the top level of each desktop folder is read, with no recursion.
                    list.AddRange(Directory.EnumerateFiles(folder, "*.lnk")
                        .Select(f => new StartMenuShortcut(f, Path.GetFileNameWithoutExtension(f), StartMenu.Target(f))));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The list is cached even when it is empty or partial.
        return _shortcuts = list;
    }

    private IReadOnlyList<(string Name, string Command)> Tasks() => _tasks ??= TaskReader.Read();
}
