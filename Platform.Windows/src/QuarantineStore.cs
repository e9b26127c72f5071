using System.Text.Json;

namespace Platform.Windows;

// One row per move. `StoredPath` is decided here and nowhere else, so a
// restore can refuse a manifest that points outside this store.
public sealed record QuarantineRecord(
    string Id, string OriginalPath, string StoredPath,
    DateTimeOffset At, string App);

// Moves an app's own folders out of the way. Never deleted: every move is a
// rename back, so a mistake is visible and reversible.
public sealed class QuarantineStore
{
    static readonly System.Text.RegularExpressions.Regex IdPattern =
        new("^[0-9a-f]{32}$");

    readonly string _root;

    public QuarantineStore(string root) { _root = root; }

    public string Root => _root;

    string Manifest(string id) => Path.Combine(_root, id + ".json");

    // The crash-window copy: a record in the store that no manifest path
    // names. Only a partial write ever lives here; see `List`.
    string Pending(string id) => Path.Combine(_root, id + ".json.pending");

    /// <summary>
    /// Trimming the trailing backslash lets "C:\Apps\" and "C:\Apps" compare equal; a drive root
    /// comes out as "C:", which Move then rejects.
    /// </summary>
    static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\');

    // Somewhere that is never an "app folder", even when an installer's
    // registry entry claims it as one — moving Program Files would break
    // far more than the app asked to be removed.
    public static IEnumerable<string> ProtectedFolders()
    {
        // Standard folder paths are what Windows reports for the current
        // user and machine; callers compare with ordinal, case-insensitive
        // matching.
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.MyDocuments,
        })
        {
            var p = Environment.GetFolderPath(folder);
            if (p.Length > 0) { yield return p; }
        }

        // Every account under the profiles root, so one install path can
        // never stand in for every other user's files.
        var root = Path.GetDirectoryName(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // The profiles root is yielded as well, so a folder that contains every user's profile
        // also counts as protected.
        if (root != null)
        {
            yield return root;
            foreach (var account in Directory.EnumerateDirectories(root)) { yield return account; }
        }
    }

    static bool IsSameOrAncestor(string candidate, string other) =>
        // The prefix check only applies to a *real* ancestor — one that
        // ends at a path component boundary. `C:\Users\Jan` is not an
        // "ancestor" of `C:\Users\Janine\x`.
        other.Equals(candidate, StringComparison.OrdinalIgnoreCase) ||
        other.StartsWith(candidate + "\\", StringComparison.OrdinalIgnoreCase);

    public QuarantineRecord Move(string path, string app, string windowsDir)
    {
        return Move(path, app, windowsDir, ProtectedFolders());
    }

    internal QuarantineRecord Move(
        string path, string app, string windowsDir,
        IEnumerable<string> protectedFolders)
    {
        // Normalise once. Every comparison below is against the normalised
        // path; a trailing slash or a `..` must not be able to become a
        // target by stepping around a string check.
        var target = Norm(path);
        // `C:` normalises to `C:\` and leaves no component, so the string
        // checks would have nothing to compare. A drive root is not an app.
        if (target.Length <= 3 ||
            Path.GetPathRoot(target)!.TrimEnd('\\').Length == target.Length)
        {
            throw new InvalidOperationException("A drive root cannot be quarantined.");
        }

        var windows = Norm(windowsDir);
        // Both directions: neither a folder inside Windows nor one that
        // contains it is moved.
        if (IsSameOrAncestor(windows, target) || IsSameOrAncestor(target, windows))
        {
            throw new InvalidOperationException(
                "Nothing inside the Windows folder is moved.");
        }

        // This checks one direction only: the target may sit inside a protected folder, but may
        // not be or contain one. An app under Program Files can move; Program Files itself cannot.
        foreach (var t in protectedFolders.Select(Norm))
        {
            if (IsSameOrAncestor(target, t))
            {
                throw new InvalidOperationException(
                    $"{target} is a protected folder (or contains one), so it is never moved.");
            }
        }

        // A quarantine under the target would move itself.
        if (IsSameOrAncestor(target, Norm(_root)) ||
            IsSameOrAncestor(Norm(_root), target))
        {
            throw new InvalidOperationException(
                "This folder contains the quarantine itself.");
        }

        var info = new DirectoryInfo(target);
        if (!info.Exists) { throw new DirectoryNotFoundException(target); }

        // A reparse point (junction, symlink, OneDrive folder) is how a
        // caller is tricked into moving something entirely different.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidOperationException(
                "This is a link or junction, which is never moved.");
        }

        // A move between volumes cannot be a simple rename; that is refused
        // here rather than half-done.
        if (!string.Equals(
                Path.GetPathRoot(target),
                Path.GetPathRoot(Path.GetFullPath(_root)),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The quarantine folder is on a different drive; moving across drives is not done here.");
        }

        Directory.CreateDirectory(_root);
        // The "N" format gives 32 lowercase hex digits with no dashes, which is exactly what
        // IdPattern accepts in List and Restore.
        var id = Guid.NewGuid().ToString("N");
        var stored = Path.Combine(_root, id);
        var record = new QuarantineRecord(
            id, target, stored, DateTimeOffset.UtcNow, app);

        // The record is there before the folder is: a crash between the two
        // must leave something that can still be found. It is written to a
        // name `List` does not count as a manifest until the move is done.
        File.WriteAllText(Pending(id), JsonSerializer.Serialize(record));
        try
        {
            Directory.Move(target, stored);
        }
        catch
        {
            // The folder is still where it was; the record must not claim
            // otherwise.
            File.Delete(Pending(id));
            throw;
        }

        // The commit. A rename within one directory on one volume either
        // moved it or did not, and the destination cannot already exist.
        File.Move(Pending(id), Manifest(id));
        return record;
    }

    public IReadOnlyList<QuarantineRecord> List()
    {
        if (!Directory.Exists(_root)) { return Array.Empty<QuarantineRecord>(); }

        // A move that crashed before its commit leaves only a pending
        // record. A pending record whose stored folder is gone names
        // nothing and is deleted. One whose folder survived is promoted:
        // the manifest is the commit point, and the folder never left the
        // store it was created in.
        foreach (var p in Directory.EnumerateFiles(_root, "*.json.pending").ToList())
        {
            try
            {
                var id = Path.GetFileName(p)[..^".json.pending".Length];
                // A pending name that is not a generated id is left alone entirely; it is neither
                // promoted nor deleted.
                if (!IdPattern.IsMatch(id))
                {
                    continue;
                }
                if (Directory.Exists(Path.Combine(_root, id)))
                {
                    File.Move(p, Manifest(id), overwrite: true);
                }
                else
                {
                    File.Delete(p);
                }
            }
            catch (IOException)
            {
                // Another reader may be looking at the same directory;
                // the move is retried on the next List, not reported here.
            }
        }

        // An unreadable manifest is skipped, not thrown: one bad file must
        // not hide every other quarantined app, and the folder it points at
        // stays where it is either way.
        return Directory.EnumerateFiles(_root, "*.json")
            .Select(f =>
            {
                // An IOException from a file that is locked or vanished is not caught here and
                // ends the whole listing.
                try { return JsonSerializer.Deserialize<QuarantineRecord>(File.ReadAllText(f)); }
                catch (JsonException) { return null; }
            })
            .OfType<QuarantineRecord>()
            .OrderByDescending(r => r.At)
            .ToList();
    }

    public void Restore(QuarantineRecord r)
    {
        // A manifest that points outside the store is refused: restoring it
        // would be a move to anywhere the manifest could be edited to say.
        // The id is checked as the pattern `Move` generates (32 hex, no
        // separators), not as a drop-known-bad list.
        if (!IdPattern.IsMatch(r.Id) ||
            !Norm(r.StoredPath).Equals(Norm(Path.Combine(_root, r.Id)), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "This quarantine record does not point inside the quarantine folder, so it was not used.");
        }

        // A record can carry a relative path here; that is refused rather
        // than resolved against wherever this process happens to run.
        if (!Path.IsPathRooted(r.OriginalPath))
        {
            throw new InvalidOperationException(
                "The original location in this record is not a full path.");
        }

        // A restore never merges into or overwrites whatever now sits at the original path; it
        // refuses instead.
        if (Directory.Exists(r.OriginalPath) || File.Exists(r.OriginalPath))
        {
            throw new IOException(
                "The original location is in use again: " + r.OriginalPath);
        }

        // Parent folders that were removed since the move are recreated, so a restore still works
        // after an uninstaller deleted the parent.
        Directory.CreateDirectory(Path.GetDirectoryName(r.OriginalPath)!);
        Directory.Move(r.StoredPath, r.OriginalPath);

        // The stored copy is gone; the manifest goes with it, or `List`
        // would keep offering a restore of a folder that is no longer there.
        File.Delete(Manifest(r.Id));
    }
}
