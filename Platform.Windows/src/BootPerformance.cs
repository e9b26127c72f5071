using System.Diagnostics.Eventing.Reader;

namespace Platform.Windows;

/// <summary>
/// One boot as Windows measured it: the total, the main path (until the desktop appears) and the
/// post-boot part (until start-up activity settles), in seconds. A figure the event lacks is null.
/// </summary>
public sealed record BootRecord(DateTimeOffset At, double? BootSeconds, double? MainPathSeconds, double? PostBootSeconds);

/// <summary>
/// Boot durations from event 100 of the <c>Microsoft-Windows-Diagnostics-Performance/Operational</c>
/// log, read by field name (<c>BootTime</c>, <c>MainPathBootTime</c>, <c>BootPostBootTime</c>, all in
/// milliseconds).
/// </summary>
public static class BootPerformance
{
    private const string Log = "Microsoft-Windows-Diagnostics-Performance/Operational";

    /// <summary>Newest first, at most <paramref name="max"/>; Status says why nothing could be read.</summary>
    public static (IReadOnlyList<BootRecord> Boots, string? Status) Read(int max)
    {
        var boots = new List<BootRecord>();
        try
        {
            var query = new EventLogQuery(Log, PathType.LogName, "*[System[EventID=100]]") { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            using var selector = new EventLogPropertySelector(new[]
            {
                "Event/EventData/Data[@Name='BootTime']",
                "Event/EventData/Data[@Name='MainPathBootTime']",
                "Event/EventData/Data[@Name='BootPostBootTime']",
            });
            while (boots.Count < max)
            {
                using var record = reader.ReadEvent();
                if (record is null)
                {
                    break;
                }
                var values = ((EventLogRecord)record).GetPropertyValues(selector);
                boots.Add(new BootRecord(
                    record.TimeCreated is { } at ? new DateTimeOffset(at) : DateTimeOffset.MinValue,
                    Seconds(values, 0), Seconds(values, 1), Seconds(values, 2)));
            }
            return (boots, null);
        }
        catch (EventLogNotFoundException)
        {
            return (boots, "The boot performance log is not present on this PC.");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or EventLogException)
        {
            return (boots, "Boot times could not be read (the boot performance log usually needs administrator rights): " + ex.Message);
        }
    }

    private static double? Seconds(IList<object> values, int index) =>
        index < values.Count && values[index] is { } v && double.TryParse(v.ToString(), out var ms) ? ms / 1000.0 : null;
}
