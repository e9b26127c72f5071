using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// The filter + search + sort the Programs tab applies on top of the index.
/// Pure, so the rules sit next to the engine instead of in the dialog's click handler.
/// </summary>
public static class ProgramQuery
{
    /// <summary>"RECENTLY INSTALLED" means within this window.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(30);

    /// <summary>"RARELY USED" - last used longer ago than this.</summary>
    public static readonly TimeSpan RarelyUsedAfter = TimeSpan.FromDays(90);

    /// <summary>"LARGE" threshold (500 MB).</summary>
    public const long LargeBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Whether one row passes the chosen filter AND the search text. The search matches
    /// the name or the publisher, like an app search anywhere else.
    /// </summary>
    public static bool Matches(InstalledApp app, ProgramFacts facts, ProgramFilter filter,
        string? search, DateTimeOffset now)
    {
        // Blank or whitespace search text matches every row. A publisher that is null never
        // matches, so the row is kept only if the name matches.
        if (!string.IsNullOrWhiteSpace(search)
            && !(app.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                 || (app.Publisher?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)))
            return false;

        // Any filter not listed here, such as All, passes every row. A row with no install date is
        // never "recently installed", and one with no last-used time is never "rarely used".
        return filter switch
        {
            ProgramFilter.RecentlyInstalled =>
                app.InstallDate is { } date
                && now.Date - date.ToDateTime(TimeOnly.MinValue) <= RecentWindow
                && date.ToDateTime(TimeOnly.MinValue) <= now.Date,
            ProgramFilter.Large => facts.SizeBytes >= LargeBytes,
            ProgramFilter.RarelyUsed =>
                facts.LastUsed is { } used && now - used > RarelyUsedAfter,
            ProgramFilter.StoreApps => app.Source == AppSource.Store,
            ProgramFilter.Broken => facts.BrokenReason != null,
            _ => true,
        };
    }

    /// <summary>
    /// Sort the rows. Unknown sizes and dates go last in EVERY order - mixing them into
    /// an ascending sort puts "we don't know" at 0 MB / a date you can't place.
    /// </summary>
    public static IReadOnlyList<T> Sort<T>(IEnumerable<T> rows, Func<T, InstalledApp> app,
        Func<T, ProgramFacts> facts, ProgramSort sort, bool descending)
    {
        var list = rows.ToList();

        // Only rows that hold a value for the chosen field reach this comparer. The nullable
        // comparisons depend on that.
        int Compare(T a, T b) => sort switch
        {
            ProgramSort.Publisher => CompareText(app(a).Publisher, app(b).Publisher),
            ProgramSort.Size => CompareNullable(facts(a).SizeBytes, facts(b).SizeBytes),
            ProgramSort.Installed => CompareNullable(app(a).InstallDate, app(b).InstallDate),
            ProgramSort.LastUsed => CompareNullable(facts(a).LastUsed, facts(b).LastUsed),
            _ => CompareText(app(a).Name, app(b).Name),
        };

        static int CompareText(string? a, string? b)
            => string.Compare(a ?? "", b ?? "", StringComparison.CurrentCultureIgnoreCase);

        // Calling this with a null side would throw. The split into empties and known rows is what
        // keeps that from happening.
        static int CompareNullable<V>(V? a, V? b) where V : struct, IComparable<V>
        {
            // Empties are split off before sorting, so both sides have a value here.
            return a!.Value.CompareTo(b!.Value);
        }

        // Rows missing the sort field are always in name order, ascending. This holds even when
        // descending is set, so they sit last in either direction.
        var empties = list.Where(x => sort switch
        {
            ProgramSort.Publisher => string.IsNullOrWhiteSpace(app(x).Publisher),
            ProgramSort.Size => !facts(x).SizeBytes.HasValue,
            ProgramSort.Installed => !app(x).InstallDate.HasValue,
            ProgramSort.LastUsed => !facts(x).LastUsed.HasValue,
            _ => false,
        }).OrderBy(x => app(x).Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // This must use the same test as the empties split, case for case. If the two drift apart,
        // a row is either lost or shown twice, or a null reaches CompareNullable.
        var known = list.Where(x => !(sort switch
        {
            ProgramSort.Publisher => string.IsNullOrWhiteSpace(app(x).Publisher),
            ProgramSort.Size => !facts(x).SizeBytes.HasValue,
            ProgramSort.Installed => !app(x).InstallDate.HasValue,
            ProgramSort.LastUsed => !facts(x).LastUsed.HasValue,
            _ => false,
        })).ToList();

        known.Sort((a, b) =>
        {
            int c = Compare(a, b);
            // Only the main key is reversed. The name tie-break stays ascending, so equal sizes
            // always list A to Z.
            if (descending) c = -c;
            // Ties fall back to name, not to the uninstall-string order.
            return c != 0 ? c : string.Compare(app(a).Name, app(b).Name, StringComparison.CurrentCultureIgnoreCase);
        });

        // Known rows come first and the empties follow, whichever way the sort runs.
        return known.Concat(empties).ToList();
    }

    /// <summary>The word under the count chips, e.g. "147 installed · 8 broken uninstaller".</summary>
    public static string Summary(int installed, int broken, int large)
        => $"{installed} installed · {broken} broken uninstaller{(broken == 1 ? "" : "s")} · {large} large";

    /// <summary>The LAST USED column. Unknown is said, not left blank.</summary>
    public static string Describe(DateTimeOffset? lastUsed, DateTimeOffset now)
        => lastUsed is not { } used ? "unknown"
        : (now - used).TotalDays switch
        {
            < 1 => "today",
            < 2 => "yesterday",
            var d when d < 60 => $"{(int)Math.Floor(d)} days ago",
            var d when d < 730 => $"{(int)(d / 30)} months ago",
            var d => $"{(int)(d / 365)} years ago",
        };
}
