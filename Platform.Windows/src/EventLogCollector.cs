/*
 * Builds one EventStats snapshot on a thread-pool task from five XPath queries run in turn: three
 * only count matches, while the disk/NTFS and application-crash queries fold records into
 * per-source groups keyed case-insensitively. Each loop stops after MaxEvents records and checks
 * the token before every read. An event-log or access error fails the whole snapshot and discards
 * the queries already finished.
 */
using System.Diagnostics.Eventing.Reader;

namespace Platform.Windows;

using Platform.Core.Inventory;

/// <summary>
/// Reads the event‑log signals the health report weighs: unexpected shutdowns, kernel
/// crashes and disk/NTFS errors over the last 14 days, service failures and crashing apps
/// over the last 7 days. Each query is capped at 5,000 events against a pathological log.
/// Disk errors and app crashes are grouped by source/module so a log stuck in a crash loop
/// reads as one line.
/// </summary>
public sealed class EventLogCollector
{
    /// <summary>Hard cap on events pulled per query — a safety net for ruined logs.</summary>
    private const int MaxEvents = 5000;

    public Task<Collected<EventStats>> CollectAsync(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                // timediff yields milliseconds before now, so the windows are 1,209,600,000 ms for
                // 14 days and 604,800,000 ms for 7 days.
                var since14 = (long)TimeSpan.FromDays(14).TotalMilliseconds;
                var since7 = (long)TimeSpan.FromDays(7).TotalMilliseconds;

                int unexpected = Count(
                    "System",
                    $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and TimeCreated[timediff(@SystemTime) <= {since14}]]]",
                    ct);

                int kernelCrashes = Count(
                    "System",
                    $"*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= {since14}]]]",
                    ct);

                // Each source names its device differently — grab the best token per event.
                var diskGroups = DiskErrors(
                    $"*[System[(Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)) or (Provider[@Name='Ntfs' or @Name='Microsoft-Windows-Ntfs'] and EventID=55)][TimeCreated[timediff(@SystemTime) <= {since14}]]]",
                    ct);
                // Group counts sum back to the number of records read, so this total is also
                // capped at MaxEvents.
                int diskTotal = diskGroups.Sum(g => g.Count);

                int serviceFailures = Count(
                    "System",
                    $"*[System[Provider[@Name='Service Control Manager'] and (EventID=7031 or EventID=7034) and TimeCreated[timediff(@SystemTime) <= {since7}]]]",
                    ct);

                var crashes = AppCrashes(
                    $"*[System[Provider[@Name='Application Error'] and EventID=1000 and TimeCreated[timediff(@SystemTime) <= {since7}]]]",
                    ct);

                return Collected<EventStats>.Ok(new EventStats(
                    UnexpectedShutdowns14d: unexpected,
                    BugChecks14d: kernelCrashes,
                    DiskErrors14d: diskTotal,
                    ServiceCrashes7d: serviceFailures,
                    AppCrashes7d: crashes,
                    CollectedAt: DateTimeOffset.Now,
                    DiskErrorGroups: diskGroups));
            }
            catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
            {
                // Only event-log and access errors are caught; an OperationCanceledException from
                // the token checks escapes and ends the task as cancelled.
                return Collected<EventStats>.Fail(ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Counts matches from 0 up to MaxEvents, so a log with 7,000 matches still returns 5,000.
    /// </summary>
    private static int Count(string log, string xpath, CancellationToken ct)
    {
        using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath));
        int n = 0;
        while (n < MaxEvents)
        {
            ct.ThrowIfCancellationRequested();
            using var rec = reader.ReadEvent(); // null when done
            if (rec is null) break;
            n++;
        }
        return n;
    }

    private static IReadOnlyList<DiskErrorGroup> DiskErrors(string xpath, CancellationToken ct)
    {
        using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, xpath));
        var buckets = new Dictionary<string, (int Count, DateTimeOffset First, DateTimeOffset Last)>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < MaxEvents; i++)
        {
            ct.ThrowIfCancellationRequested();
            using var rec = reader.ReadEvent();
            if (rec is null) break;

            // Property[0] names the device where present; otherwise fall back to the provider.
            string source = rec.Properties.Count > 0 && rec.Properties[0].Value?.ToString() is { Length: > 0 } v
                ? v
                : rec.ProviderName;
            // Ntfs sources are wrapped before keying, so an Ntfs event whose first property is C:
            // and a disk event naming C: land in separate groups, "file system (C:)" and "C:".
            if (rec.ProviderName.Contains("Ntfs", StringComparison.OrdinalIgnoreCase))
                source = "file system (" + source + ")";

            // A record without a creation time is stamped with the current time, which can move
            // its group's Last forward.
            DateTimeOffset t = rec.TimeCreated is { } tc ? new DateTimeOffset(tc) : DateTimeOffset.Now;
            // Events at 10:00, 09:00 and 11:00 for one source end as (3, 09:00, 11:00), because
            // First and Last are kept as min and max, not by read order.
            buckets[source] = buckets.TryGetValue(source, out var b)
                ? (b.Count + 1, t < b.First ? t : b.First, t > b.Last ? t : b.Last)
                : (1, t, t);
        }
        // Groups come out in dictionary enumeration order; unlike AppCrashes, no sorting is
        // applied.
        return buckets.Select(kv => new DiskErrorGroup(kv.Key, kv.Value.Count, kv.Value.First, kv.Value.Last)).ToList();
    }

    private static IReadOnlyList<CrashGroup> AppCrashes(string xpath, CancellationToken ct)
    {
        using var reader = new EventLogReader(new EventLogQuery("Application", PathType.LogName, xpath));
        var buckets = new Dictionary<string, (int Count, DateTimeOffset Newest)>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < MaxEvents; i++)
        {
            ct.ThrowIfCancellationRequested();
            using var rec = reader.ReadEvent();
            if (rec is null) break;
            // The first event property is the grouping key; records with no properties or a null
            // value all fall into one "unknown" bucket.
            string proc = rec.Properties.Count > 0 ? rec.Properties[0].Value?.ToString() ?? "unknown" : "unknown";
            DateTimeOffset t = rec.TimeCreated is { } tc ? new DateTimeOffset(tc) : DateTimeOffset.Now;
            buckets[proc] = buckets.TryGetValue(proc, out var b)
                ? (b.Count + 1, t > b.Newest ? t : b.Newest)
                : (1, t);
        }
        // Largest groups come first; the sort is stable, so ties keep dictionary order.
        return buckets.Select(kv => new CrashGroup(kv.Key, kv.Value.Count, kv.Value.Newest))
            .OrderByDescending(c => c.Count).ToList();
    }
}
