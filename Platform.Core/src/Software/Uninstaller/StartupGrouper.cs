namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Attach each startup entry to the installed app it belongs to.
/// </summary>
public static class StartupGrouper
{
    /// <summary>
    /// <para>
    /// Group by containment. An entry belongs to an app when its target sits under that
    /// app's INSTALL LOCATION - matched on whole path segments, so a program under
    /// <c>C:\Tools</c> does not catch one under <c>C:\ToolsExtra</c>. When two installs
    /// nest, the deepest one wins.
    /// </para>
    /// <para>
    /// Apps with no usable install location (a lot of per-user installs write an empty one)
    /// take part in no match; an entry no app contains goes to UNMATCHED - which the dialog
    /// shows by the file name rather than claiming it.
    /// </para>
    /// </summary>
    public static StartupGroups Group(IEnumerable<StartupRef> items, IEnumerable<InstalledApp> apps)
    {
        // An install location of 3 characters or fewer, such as "C:\" or an empty value, would
        // contain almost everything. Those apps are excluded from matching.
        var located = apps.Where(a => (a.InstallLocation?.Length ?? 0) > 3)
            .Select(a => (App: a.Key, InstallLocation: a.InstallLocation!)).ToList();
        var by = new Dictionary<string, List<StartupRef>>(StringComparer.OrdinalIgnoreCase);
        var unmatched = new List<StartupRef>();

        foreach (var item in items)
        {
            // Deepest containing install location wins.
            var owner = located
                .Where(l => Footprints.IsInside(item.TargetPath, l.InstallLocation))
                .OrderByDescending(l => l.InstallLocation.Length)
                .Select(l => l.App)
                .FirstOrDefault();

            // An entry with no containing install location, including one whose target path is
            // null if IsInside rejects that, goes to Unmatched.
            if (owner is null)
            {
                unmatched.Add(item);
                continue;
            }
            if (!by.TryGetValue(owner, out var list)) by[owner] = list = [];
            list.Add(item);
        }

        // The keys stay case-insensitive, so a lookup by app key ignores case the same way
        // grouping did.
        return new StartupGroups(
            by.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<StartupRef>)kv.Value,
                StringComparer.OrdinalIgnoreCase),
            unmatched);
    }
}
