namespace Platform.Core.Monitoring;

/// <summary>
/// Pure arithmetic turning raw performance-API differences into human numbers.
/// Kept free of the native API so every branch is testable.
/// </summary>
public static class SampleMath
{
    /// <summary>
    /// Process CPU over one interval normalised to 0-100 of TOTAL capacity, so
    /// one saturated core on an eight-core machine reads as 12.5 - not 100 -
    /// matching Task Manager. Clamped because kernel accounting can briefly
    /// exceed wall time across a long interval.
    /// </summary>
    public static double CpuPercent(TimeSpan cpuBefore, TimeSpan cpuAfter, TimeSpan wallElapsed, int logicalProcessors)
    {
        // A zero or negative interval or processor count gives 0 rather than dividing by zero.
        if (wallElapsed <= TimeSpan.Zero || logicalProcessors <= 0)
            return 0;

        var cpuUsed = (cpuAfter - cpuBefore).TotalMilliseconds;
        if (cpuUsed < 0)
            return 0; // process restarted / reused the PID between samples

        // Example: 1000 ms of CPU over 1000 ms on 8 processors is 1000 / 8000 * 100 = 12.5.
        var capacity = wallElapsed.TotalMilliseconds * logicalProcessors;
        return Math.Clamp(cpuUsed / capacity * 100.0, 0, 100);
    }

    /// <summary>Per-second rate for a cumulative counter that only ever grows.</summary>
    public static double Rate(ulong before, ulong after, TimeSpan elapsed)
    {
        // The order of this check matters: after < before would wrap the unsigned subtraction
        // below into a huge value.
        if (elapsed <= TimeSpan.Zero || after < before)
            return 0; // guard a counter reset / PID reuse producing negative rates

        // Example: 5,000 to 15,000 bytes over 2 seconds is 5,000 per second.
        return (after - before) / elapsed.TotalSeconds;
    }

    /// <summary>
    /// Busy share from cumulative IDLE/KERNEL/USER times. Uses the identity
    /// total = busy + idle with busy = (kernel - idle) + user, so it needs only
    /// the two differences and keeps no full-history state.
    /// </summary>
    public static double SystemCpu(ulong idle0, ulong kernel0, ulong user0, ulong idle1, ulong kernel1, ulong user1)
    {
        // The differences are unsigned, so if any counter went backwards they wrap to huge values;
        // the clamp keeps the result between 0 and 100 but does not make it meaningful.
        var idle = idle1 - idle0;
        // Kernel time already includes idle time, so idle is not added again. Example: kernel 600,
        // user 400, idle 250 gives a total of 1000 and 75 percent busy.
        var total = (kernel1 - kernel0) + (user1 - user0);
        if (total == 0)
            return 0;

        return Math.Clamp((1.0 - (double)idle / total) * 100.0, 0, 100);
    }
}
