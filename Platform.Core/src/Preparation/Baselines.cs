using System;
using System.Collections.Generic;

namespace Platform.Core.Preparation;

/// <summary>
/// A saved snapshot of the system's condition at one moment — "how the PC
/// looked before I did anything." Taking one before a trial and another after
/// shows exactly what a modification changed, instead of leaving it to anyone's
/// memory of how the computer felt.
/// </summary>
public sealed record PerfBaseline(
    string Id,
    string   Label,
    DateTimeOffset At,
    double CpuPercentAvg,
    double MemoryUsedPercent,
    ulong  CommitBytes,
    int    ProcessCount,
    int?   EnabledStartupItems,
    double? LastBootSeconds,
    ulong  SystemFreeBytes
);

/// <summary>One line of a comparison, already worded for a reader.</summary>
public sealed record BaselineDelta(
    string Metric,
    string   Before,
    string   After,
    string   Change
);

/// <summary>Pure arithmetic over two baselines; no I/O, no platform calls.</summary>
public static class Baselines
{
    /// <summary>
    /// Binary gigabyte (2^30 bytes), so committed-memory and free-space changes read as GB deltas.
    /// </summary>
    private const double GB = 1024d * 1024 * 1024;

    /// <summary>
    /// Rows always compare a (before) against b (after); every change is b minus a, so swapping the
    /// arguments flips every sign.
    /// </summary>
    public static IReadOnlyList<BaselineDelta> Compare(PerfBaseline a, PerfBaseline b)
    {
        // The five fixed rows are always present; optional metrics follow only when both snapshots
        // have them.
        var rows = new List<BaselineDelta>
        {
            new("CPU in use (average over 10 s)",
                $"{a.CpuPercentAvg:0.#}%", $"{b.CpuPercentAvg:0.#}%",
                Signed(b.CpuPercentAvg - a.CpuPercentAvg, " points")),

            new("Memory in use",
                $"{a.MemoryUsedPercent:0.#}%", $"{b.MemoryUsedPercent:0.#}%",
                Signed(b.MemoryUsedPercent - a.MemoryUsedPercent, " points")),

            new("Committed memory",
                Diagnostics.Format.Bytes(a.CommitBytes), Diagnostics.Format.Bytes(b.CommitBytes),
                Signed(((double)b.CommitBytes - a.CommitBytes) / GB, " GB")),

            new("Running processes",
                a.ProcessCount.ToString(), b.ProcessCount.ToString(),
                Signed(b.ProcessCount - a.ProcessCount, "")),

            new("Free space on system drive",
                Diagnostics.Format.Bytes(a.SystemFreeBytes), Diagnostics.Format.Bytes(b.SystemFreeBytes),
                Signed(((double)b.SystemFreeBytes - a.SystemFreeBytes) / GB, " GB")),
        };

        // Startup items are added only when both sides recorded a count; a null on either side
        // drops the row rather than comparing against zero.
        if (a.EnabledStartupItems is { } sa && b.EnabledStartupItems is { } sb)
            rows.Add(new BaselineDelta("Enabled startup programs",
                sa.ToString(), sb.ToString(), Signed(sb - sa, "")));

        // Same rule for boot time: both values are needed, otherwise there is no row.
        if (a.LastBootSeconds is { } ba && b.LastBootSeconds is { } bb)
            rows.Add(new BaselineDelta("Last boot time",
                $"{ba:0} s", $"{bb:0} s", Signed(bb - ba, " s")));

        return rows;
    }

    /// <summary>
    /// Rounds to one decimal after choosing the sign, so 0.04 shows as "+0" while exactly zero
    /// shows "±0". The minus is U+2212, not a hyphen.
    /// </summary>
    internal static string Signed(double d, string unit)
        => (d > 0 ? "+" : d < 0 ? "−" : "±") + Math.Abs(d).ToString("0.#") + unit;
}
