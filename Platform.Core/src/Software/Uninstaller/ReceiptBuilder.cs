namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Pure receipt composition. The wait helper below uses only the time the
/// caller grants (poll interval and an injectable delay), so it runs in
/// tests at a tight cadence.
/// </summary>
public static class ReceiptBuilder
{
    /// <summary>
    /// Poll <paramref name="isGone"/> until it answers true or the total
    /// wait is spent.
    /// </summary>
    public static async Task<bool> WaitUntilGoneAsync(
        Func<CancellationToken, Task<bool>> isGone,
        TimeSpan total, TimeSpan every,
        CancellationToken ct,
        Func<TimeSpan, Task>? delay = null)
    {
        // The default delay honours cancellation and throws when the token fires; an injected
        // delay must handle the token itself.
        delay ??= t => Task.Delay(t, ct);
        var waited = TimeSpan.Zero;
        while (true)
        {
            // The check runs before any delay, so an already-removed program returns at once, and
            // one final check follows the last delay.
            if (await isGone(ct)) return true;
            // Waiting counts whole intervals, so a total of 10s at 3s steps checks at 0, 3, 6, 9
            // and 12s before giving up.
            if (waited >= total) return false;
            await delay(every);
            waited = waited + every;
        }
    }

    /// <summary>The mode a plan runs as (quiet maps to the recorded Quiet act).</summary>
    public static UninstallMode ModeFor(UninstallPlan plan, bool quiet)
        => plan.Command.Kind == UninstallKind.StorePackage ? UninstallMode.StoreApp
        : quiet ? UninstallMode.Quiet : UninstallMode.Standard;
}
