namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// The raw facts the leftover rules decide about, read from the system by the gatherer.
/// <paramref name="SystemRoots"/> are folders that are never offered, nor anything inside them;
/// <paramref name="UserProfile"/> is the user's own profile folder, which is never offered either.
/// </summary>
public sealed record LeftoverInputs(
    InstalledApp App,
    IReadOnlyList<Leftover> Folders,
    IReadOnlyList<string> RegistryKeys,
    IReadOnlyList<ServiceFact> Services,
    IReadOnlyList<TaskFact> Tasks,
    IReadOnlyList<ShortcutFact> Shortcuts,
    IReadOnlyList<RegistryValueFact> RegistryValues,
    string WindowsDir,
    IReadOnlyList<string> SystemRoots,
    string UserProfile);

/// <summary>
/// Decides which of the gathered facts are a removed program's leftovers, at which scan level each
/// is shown, and how it would be removed. Pure: nothing here reads or changes the system.
/// </summary>
public static class LeftoverRules
{
    /// <summary>
    /// Safe: the recorded install folder, the program's own registry keys and shortcuts whose
    /// target is gone. Moderate adds folders named like the program and services and tasks that run
    /// from the install folder. Advanced adds registry values that mention the install folder.
    /// </summary>
    public static IEnumerable<LeftoverCandidate> Evaluate(LeftoverInputs inputs, ScanLevel level)
    {
        var app = inputs.App;
        var found = new List<LeftoverCandidate>();
        // A drive root or a protected install folder would make every mention look like the program's.
        var install = app.InstallLocation is { Length: > 3 } loc && Offerable(loc, inputs)
            ? loc.Trim().Trim('"').TrimEnd('\\') : null;

        foreach (var f in inputs.Folders)
        {
            if (!Offerable(f.Path, inputs)) continue;
            var high = f.Confidence == Platform.Core.Software.LeftoverConfidence.High;
            found.Add(new LeftoverCandidate(LeftoverKind.Folder, f.Path,
                high ? LeftoverConfidence.High
                : f.Confidence == Platform.Core.Software.LeftoverConfidence.Medium ? LeftoverConfidence.Medium
                : LeftoverConfidence.Low,
                f.Reason, "Folder " + f.Path, null, high ? ScanLevel.Safe : ScanLevel.Moderate, RemovalRoute.Quarantine));
        }

        foreach (var key in inputs.RegistryKeys)
        {
            if (RegistryLeftoverRules.ProtectedKeys.Contains(key.TrimEnd('\\').Split('\\').Last())) continue;
            // Only per-user settings keys are exported and deleted here; the machine hive needs the helper.
            var route = key.StartsWith(@"HKCU\Software\", StringComparison.OrdinalIgnoreCase)
                ? RemovalRoute.ExportThenDelete : RemovalRoute.HelperVmPending;
            found.Add(new LeftoverCandidate(LeftoverKind.RegistryKey, key, LeftoverConfidence.Probable,
                "A registry key named like the program is still present.", "Key " + key, null, ScanLevel.Safe, route));
        }

        var nameKey = StartMenuMatcher.Normalize(app.Name);
        foreach (var s in inputs.Shortcuts)
        {
            if (s.TargetExists) continue;
            var target = s.Target ?? "";
            var mine = (install != null && Mentions(target, install))
                       || (app.StartMenuShortcut != null && s.Link.Equals(app.StartMenuShortcut, StringComparison.OrdinalIgnoreCase));
            var named = nameKey.Length >= 3 && StartMenuMatcher.Normalize(Path.GetFileNameWithoutExtension(s.Link)) == nameKey;
            if (!mine && !named) continue;
            found.Add(new LeftoverCandidate(LeftoverKind.Shortcut, s.Link,
                mine ? LeftoverConfidence.High : LeftoverConfidence.Medium,
                "A shortcut whose target is gone.", "Points to " + (target.Length == 0 ? "(nothing)" : target),
                null, ScanLevel.Safe, RemovalRoute.NotOffered));
        }

        if (install != null)
        {
            foreach (var s in inputs.Services.Where(s => Footprints.IsInside(Footprints.CommandTarget(s.ImagePath)!, install)))
                found.Add(new LeftoverCandidate(LeftoverKind.Service, s.Name, LeftoverConfidence.High,
                    "A service that runs from the program's folder.", $"{s.Display}: {s.ImagePath} ({s.StartMode})",
                    null, ScanLevel.Moderate, RemovalRoute.HelperVmPending));
            foreach (var t in inputs.Tasks.Where(t => Footprints.IsInside(Footprints.CommandTarget(t.Action)!, install)))
                found.Add(new LeftoverCandidate(LeftoverKind.ScheduledTask, t.Path, LeftoverConfidence.High,
                    "A scheduled task that runs from the program's folder.", t.Action,
                    null, ScanLevel.Moderate, RemovalRoute.HelperVmPending));
            foreach (var v in inputs.RegistryValues.Where(v => Mentions(v.Data, install)))
                found.Add(new LeftoverCandidate(LeftoverKind.RegistryValue, v.Key + "\\" + v.Name, LeftoverConfidence.Medium,
                    "A registry value that mentions the program's folder.", $"{v.Name} = {v.Data}",
                    null, ScanLevel.Advanced, RemovalRoute.HelperVmPending));
        }

        return found.Where(c => c.Level <= level);
    }

    /// <summary>
    /// Not the Windows folder or a system root, nothing inside them, nothing that holds one, and
    /// not the user profile or a folder above it.
    /// </summary>
    private static bool Offerable(string path, LeftoverInputs inputs)
        => !Footprints.IsInside(path, inputs.WindowsDir)
           && !inputs.SystemRoots.Any(r => Footprints.IsInside(path, r) || Footprints.IsInside(r, path))
           && !(inputs.UserProfile.Length > 0 && Footprints.IsInside(inputs.UserProfile, path));

    // The backslash keeps "C:\App" from matching "C:\Apple".
    private static bool Mentions(string? text, string folder)
        => text != null && (text.Contains(folder + "\\", StringComparison.OrdinalIgnoreCase)
                            || text.Trim().Trim('"').Equals(folder, StringComparison.OrdinalIgnoreCase));
}
