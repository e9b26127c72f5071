using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// What an install left behind, before the install and after it.
/// </summary>
public sealed record FootprintSnapshot(
    string AppKey,
    string AppName,
    string Kind,
    DateTimeOffset At,
    IReadOnlyList<FootprintItem> Items,
    bool Truncated)
{
    /// <summary>How many files a snapshot will stop at. Deep, but a snapshot has to end.</summary>
    public const int MaxFiles = 20_000;

    /// <summary>
    /// Counts items of one kind by a full scan of the list, so each call costs the whole snapshot.
    /// </summary>
    public int Count(FootprintKind k) => Items.Count(i => i.Kind == k);

    /// <summary>The sum of the file sizes.</summary>
    public long TotalFileBytes => Items.Where(i => i.Kind == FootprintKind.File).Sum(i => i.Size ?? 0);
}

/// <summary>
/// The three lists come from one pair of snapshots; Incomplete is true when either snapshot hit the
/// file cap.
/// </summary>
public sealed record FootprintDiff(
    IReadOnlyList<FootprintItem> Removed,
    IReadOnlyList<FootprintItem> Remaining,
    IReadOnlyList<FootprintItem> Added,
    bool Incomplete)
{
    /// <summary>One honest line.</summary>
    public string Summary =>
        Removed.Count + Remaining.Count + Added.Count == 0
            ? "Nothing was recorded for this program."
            : string.Join(", ",
                new List<string> { $"{Removed.Count} item(s) removed", $"{Remaining.Count} still present" }
                    .Concat(Added.Count > 0 ? new[] { $"{Added.Count} new" } : Array.Empty<string>()))
              + (Incomplete ? " (file list was capped, so the file counts are incomplete)" : "") + ".";
}

public static class Footprints
{
    /// <summary>
    /// The kind is part of the key, so a file and a registry key with the same id never match; the
    /// id is compared without case.
    /// </summary>
    private static string Key(FootprintItem i) => $"{(int)i.Kind}|{i.Id.ToUpperInvariant()}";

    /// <summary>
    /// What went, what stayed and what is new between two snapshots.
    /// </summary>
    /// <remarks>
    /// Everything in "before" is kept out of the added items, even when it is no
    /// longer there.
    /// </remarks>
    public static FootprintDiff Diff(FootprintSnapshot before, FootprintSnapshot after)
    {
        // Duplicate ids in one snapshot collapse to the first item, so a repeated entry is counted
        // once.
        var was = before.Items.GroupBy(Key).ToDictionary(g => g.Key, g => g.First());
        var now = after.Items.GroupBy(Key).ToDictionary(g => g.Key, g => g.First());

        var removed = was.Where(kv => !now.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
        // Remaining items take the "after" copy, so sizes and details reflect the present state.
        var remaining = was.Where(kv => now.ContainsKey(kv.Key)).Select(kv => now[kv.Key]).ToList();
        var added = now.Where(kv => !was.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();

        // Each list is sorted by kind, then by id ignoring case, so output is stable across runs.
        return new FootprintDiff(Order(removed), Order(remaining), Order(added),
            before.Truncated || after.Truncated);
    }

    private static IReadOnlyList<FootprintItem> Order(IEnumerable<FootprintItem> items) =>
        items.OrderBy(i => i.Kind).ThenBy(i => i.Id, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>True when the path is <paramref name="folder"/> or one of its children.</summary>
    public static bool IsInside(string path, string folder)
    {
        // A folder of three characters or fewer, such as a drive root like "C:\", is refused, so
        // nothing counts as inside a whole drive.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder) || folder.Length <= 3)
        {
            return false;
        }
        try
        {
            var full = Path.GetFullPath(path.Trim().Trim('"')).TrimEnd('\\');
            var dir = Path.GetFullPath(folder.Trim().Trim('"')).TrimEnd('\\');
            // The appended backslash stops "C:\App" from matching "C:\Apple\x"; trailing
            // backslashes were trimmed first so "C:\App\" still equals "C:\App".
            return full.Equals(dir, StringComparison.OrdinalIgnoreCase) ||
                   full.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be normalised is treated as outside, never inside.
            return false;
        }
    }

    /// <summary>
    /// The executable or target an uninstall command points at - "MsiExec.exe /I{GUID}",
    /// "\"C:\\x\\unins000.exe\" /SILENT", "C:\\app\\old.exe" - expanded and quote-stripped.
    /// </summary>
    public static string? CommandTarget(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }
        var s = Environment.ExpandEnvironmentVariables(command.Trim());
        // The native "\??\" prefix is dropped so the rest reads as an ordinary path.
        if (s.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            s = s[4..];
        }
        if (s.StartsWith('"'))
        {
            var end = s.IndexOf('"', 1);
            // An opening quote with no closing quote, or an empty pair, yields null.
            return end > 1 ? s[1..end] : null;
        }
        foreach (var ext in new[] { ".exe", ".dll", ".sys", ".bat", ".cmd", ".ps1", ".vbs", ".js" })
        {
            var i = s.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
            // The first listed extension found wins, and one at index 0 is ignored;
            // "C:\app\old.exe /x" gives "C:\app\old.exe".
            if (i > 0)
            {
                return s[..(i + ext.Length)];
            }
        }
        var space = s.IndexOf(' ');
        // With no extension, the text up to the first space is taken, or the whole string when
        // there is none.
        return space < 0 ? s : s[..space];
    }
}
