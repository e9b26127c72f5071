/*
 * Reads Windows Application Error crash events (ID 1000) from the Application log for the last
 * given number of days. It turns each event into a CrashRecord, then groups the records by
 * application, module and exception code. Groups are returned largest first. Each group carries a
 * plain-language explanation from Explain, based on its exception code and faulting module.
 */
namespace Platform.Windows;

using System.Diagnostics.Eventing.Reader;

public sealed record CrashGroupDetail(
    string Application,
    string Module,
    string ExceptionCode,
    int Count,
    DateTimeOffset First,
    DateTimeOffset Last,
    string Explanation);

public sealed class CrashInvestigator
{
    public Task<IReadOnlyList<CrashGroupDetail>> InvestigateAsync(int days, CancellationToken ct) => Task.Run(() =>
    {
        // The query's timediff works in milliseconds, so for example 7 days becomes 604800000.
        var since = (long)TimeSpan.FromDays(days).TotalMilliseconds;
        // ReverseDirection makes the reader return the newest events first.
        var query = new EventLogQuery("Application", PathType.LogName,
            $"*[System[Provider[@Name='Application Error'] and EventID=1000 and TimeCreated[timediff(@SystemTime) <= {since}]]]")
            { ReverseDirection = true };
        var records = new List<CrashRecord>();
        using (var reader = new EventLogReader(query))
            for (var total = 0; total < 5000; total++)
            {
                // Events are read newest first and reading stops at 5000, so older crashes beyond
                // that count are left out of the groups.
                ct.ThrowIfCancellationRequested();
                using var entry = reader.ReadEvent();
                if (entry is null) break;
                // A missing event time falls back to local now, and a missing application name
                // becomes "unknown". The exception code passes through Hex so that decimal and hex
                // forms compare equal when grouping.
                records.Add(new CrashRecord(
                    entry.TimeCreated ?? DateTime.Now, Property(0) ?? "unknown",
                    Property(1), Property(3), Hex(Property(6)), Property(10)));
                continue;

                // Returns null when the event has no property at index n or that property's value
                // is null.
                string? Property(int n) => entry.Properties.Count > n ? entry.Properties[n].Value?.ToString() : null;
            }
        // Application and module are lowercased so that case differences merge into one group,
        // while the shown names come from the group's newest record. Because the sort is stable,
        // groups with equal counts keep first-seen order.
        return (IReadOnlyList<CrashGroupDetail>)records.GroupBy(c => (App: c.Application.ToLowerInvariant(), c.Module?.ToLowerInvariant(), c.ExceptionCode))
            .Select(g => new CrashGroupDetail(
                g.First().Application,
                g.First().Module,
                g.Key.ExceptionCode,
                g.Count(),
                g.Min(x => x.At),
                g.Max(x => x.At),
                Explain(g.First())))
            .OrderByDescending(g => g.Count)
            .ToList();
    }, ct);

    /// <summary>
    /// A value already starting with 0x is kept as is, a decimal unsigned value such as
    /// "3221225477" becomes "0xc0000005", and anything else passes through unchanged.
    /// </summary>
    private static string? Hex(string? s) =>
        s?.StartsWith("0x", StringComparison.OrdinalIgnoreCase) == true ? s :
        uint.TryParse(s, out var u) ? "0x" + u.ToString("x8") : s;

    public static string Explain(CrashRecord c)
    {
        var mod = c.Module ?? "";
        // Lowercasing lets the switch match codes written in any case.
        var code = c.ExceptionCode?.ToLowerInvariant();
        string what = code switch
        {
            "0xc0000005" => "Access violation (the program read or wrote memory it should not).",
            "0xc0000409" => "Stack buffer overrun detected; the program stopped itself.",
            "0xe0434352" => ".NET exception that the program did not handle.",
            "0xc000041d" => "Fatal error in a user callback.",
            "0x80000003" => "Breakpoint (debug code or a deliberate stop).",
            "0xc0000374" => "Heap corruption.",
            _ => code is null ? "" : $"Exception code {code}.",
        };
        // An empty module adds no sentence, and a module named like the application is treated as
        // the program's own code.
        string who = mod.Length == 0 ? "" :
            mod.Equals(c.Application, StringComparison.OrdinalIgnoreCase)
                ? "The fault is inside the program itself: update or reinstall it."
                : mod.StartsWith("ntdll", StringComparison.OrdinalIgnoreCase)
                  || mod.StartsWith("KERNELBASE", StringComparison.OrdinalIgnoreCase)
                    ? "The fault was reported in a Windows core library; that usually means the program passed it bad data, not that Windows is broken. Update the program first."
                    : mod.StartsWith("ucrtbase", StringComparison.OrdinalIgnoreCase)
                      || mod.StartsWith("vcruntime", StringComparison.OrdinalIgnoreCase)
                      || mod.StartsWith("msvcp", StringComparison.OrdinalIgnoreCase)
                        ? $"The fault is in the Visual C++ runtime the program uses. Updating the program, or repairing the Microsoft Visual C++ Redistributable, often helps."
                        : $"The fault is in {mod}, which may be a plug-in, driver helper or add-in loaded by the program.";
        // Trim drops the stray space when either part is empty, so both parts empty gives "".
        return $"{what} {who}".Trim();
    }
}
