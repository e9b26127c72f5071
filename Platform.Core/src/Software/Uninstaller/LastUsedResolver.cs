namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Maps an installed product onto Explorer's record of how recently each program
/// was opened.
/// </summary>
/// <remarks>
/// Matched on path: an entry is the product's when it is under the install folder,
/// or is the product's launch executable or Start menu shortcut.
/// </remarks>
public static class LastUsedResolver
{
    public static DateTimeOffset? For(InstalledApp app, IReadOnlyList<UserAssistEntry> entries)
    {
        var roots = new List<string>();
        // Paths of three characters or fewer, such as "C:\", are skipped so a drive root does not
        // claim every entry.
        if (app.InstallLocation is { Length: > 3 } install)
            try { roots.Add(Path.GetFullPath(install).TrimEnd('\\') + '\\'); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }

        var executable = app.Launch.Kind == LaunchKind.Executable ? app.Launch.Target : null;
        var shortcut = app.StartMenuShortcut;

        DateTimeOffset? latest = null;
        foreach (var e in entries)
        {
            // Entries with no known last run are ignored, so the result is null if none match with
            // a time.
            if (e.LastRun is not { } at)
                continue;
            var mine = roots.Any(r => e.Path.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                       || (executable != null && e.Path.Equals(executable, StringComparison.OrdinalIgnoreCase))
                       || (shortcut != null && e.Path.Equals(shortcut, StringComparison.OrdinalIgnoreCase));
            if (!mine)
                continue;
            if (latest is not { } best || at > best)
                latest = at;
        }
        return latest;
    }
}
