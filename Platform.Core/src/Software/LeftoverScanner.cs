namespace Platform.Core.Software;

/// <summary>A folder that may be left behind after an uninstall, with a reason a person can judge.</summary>
public sealed record Leftover(string Path, LeftoverConfidence Confidence, string Reason);

/// <summary>
/// Looks for an application's own files once its uninstaller has run, because removal is verified
/// by looking, not by trusting the uninstaller's exit code. Every candidate is named with how sure we are and
/// why, and nothing here deletes anything: deleting is the runner's job, via quarantine, and only
/// on what the user ticked.
/// </summary>
public static class LeftoverScanner
{
    /// <summary>
    /// Folders that exist to hold other people's software. A candidate with one of these names
    /// is refused outright, because such a folder belongs to more than one program.
    /// </summary>
    public static readonly IReadOnlySet<string> SharedContainers =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Programs", "Program Files", "Program Files (x86)", "Common Files", "Microsoft",
            "Microsoft Shared", "Packages", "WindowsApps", "Temp", "Windows", "Installer",
            "Package Cache", "Google", "Mozilla", "Apple", "Adobe", "Intel", "NVIDIA", "NVIDIA Corporation",
            "AMD", "Steam", "Users", "Public", "Default", "AppData", "Local", "Roaming", "LocalLow",
            "ProgramData", "Downloads", "Documents", "Desktop",
        };

    /// <summary>
    /// Candidates under <paramref name="roots"/> that look like leftovers of <paramref name="app"/>.
    /// <paramref name="roots"/> is where machine/user-wide apps were installed; <paramref name="windowsDir"/>
    /// is always excluded. <paramref name="listDirs"/> lets callers (and tests) supply the directory
    /// enumeration; production passes <c>Directory.EnumerateDirectories</c>. A candidate that contains one of
    /// <paramref name="otherAppFolders"/> is refused, since another program still lives there.
    /// </summary>
    public static IReadOnlyList<Leftover> Find(
        InstalledApp app,
        IEnumerable<string> roots,
        string windowsDir,
        Func<string, bool> dirExists,
        Func<string, IEnumerable<string>> listDirs,
        IEnumerable<string>? otherAppFolders = null)
    {
        // Keyed without regard to case, so a folder found twice is listed once. The High entry
        // from the install location is added first and is kept.
        var found = new Dictionary<string, Leftover>(StringComparer.OrdinalIgnoreCase);
        string win = Norm(windowsDir);
        // Dropping entries of three characters or fewer leaves out drive roots and the empty
        // string that Norm returns for bad paths. Either would sit above every candidate and
        // refuse them all.
        List<string> others = (otherAppFolders ?? Array.Empty<string>())
            .Select(Norm)
            .Where(o => o.Length > 3)
            .ToList();
        string publisher = StartMenuMatcher.Normalize(app.Publisher ?? "");

        bool Allowed(string candidate)
        {
            // The length test refuses drive roots such as "C:" (trimmed from "C:\") and unusable
            // paths.
            if (IsUnder(candidate, win) || candidate.Length <= 3)
            {
                return false;
            }
            string folderName = System.IO.Path.GetFileName(candidate);
            if (SharedContainers.Contains(folderName))
            {
                return false;
            }
            // A folder named after the publisher holds that publisher's other products too.
            if (publisher.Length >= 3 && StartMenuMatcher.Normalize(folderName) == publisher
                && StartMenuMatcher.Normalize(app.Name) != publisher)
            {
                return false;
            }
            // Refused when any other app's folder is the candidate or lies under it.
            return !others.Any(o => IsUnder(o, candidate));
        }

        string? installLoc = app.InstallLocation;
        if (!string.IsNullOrEmpty(installLoc))
        {
            string loc = Norm(installLoc);
            // IsUnderAny requires a separator after the root, so a root itself is never offered as
            // the install folder.
            if (Allowed(loc) && IsUnderAny(loc, roots) && dirExists(loc))
            {
                found[loc] = new Leftover(loc, LeftoverConfidence.High,
                    "The install folder recorded by the installer is still there.");
            }
        }

        // Second, weaker signal: a folder directly under a root whose own name squashes to the app's
        // name, regardless of case, and never the Windows tree or a shared container.
        string nameKey = StartMenuMatcher.Normalize(app.Name);
        // A key shorter than three characters would match too many unrelated folders, so the name
        // scan is skipped.
        if (nameKey.Length >= 3)
        {
            foreach (string root in roots)
            {
                if (!dirExists(root))
                {
                    continue;
                }
                IEnumerable<string> children;
                try
                {
                    // ToList forces enumeration inside the try. Errors from lazy enumeration are
                    // caught here, and an unreadable root is skipped instead of ending the scan.
                    children = listDirs(root).ToList();
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                foreach (string child in children)
                {
                    string n = Norm(child);
                    // Folders already found keep their first, stronger entry.
                    if (!Allowed(n) || found.ContainsKey(n))
                    {
                        continue;
                    }
                    if (StartMenuMatcher.Normalize(System.IO.Path.GetFileName(n)) == nameKey)
                    {
                        found[n] = new Leftover(n, LeftoverConfidence.Medium,
                            "A folder named exactly like the app is still present.");
                    }
                }
            }
        }

        // High comes before Medium only if it has the lower enum value. After that, paths are
        // sorted alphabetically.
        return found.Values
            .OrderBy(l => l.Confidence)
            .ThenBy(l => l.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string Norm(string p)
    {
        try
        {
            // Trimming makes "C:\App\" and "C:\App" compare equal.
            return System.IO.Path.GetFullPath(p).TrimEnd('\\');
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An empty result means the path is unusable. IsUnder never treats an empty parent as
            // a match.
            return "";
        }
    }

    private static bool IsUnder(string path, string parent) =>
        parent.Length > 0 && (path.Equals(parent, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only strict descendants count. A path equal to a root does not.
    /// </summary>
    private static bool IsUnderAny(string path, IEnumerable<string> roots) =>
        roots.Select(Norm).Any(r => r.Length > 0 && path.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase));
}
