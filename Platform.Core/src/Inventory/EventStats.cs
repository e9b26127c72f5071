namespace Platform.Core.Inventory;

/// <summary>Aggregated stability event counts.</summary>
public sealed record EventStats(
    int UnexpectedShutdowns14d,
    int BugChecks14d,
    int DiskErrors14d,
    int ServiceCrashes7d,
    IReadOnlyList<CrashGroup> AppCrashes7d,
    DateTimeOffset CollectedAt,
    // Disk-error events grouped by device.
    IReadOnlyList<DiskErrorGroup>? DiskErrorGroups = null);

/// <summary>Crashes of one application: how many and when the latest happened.</summary>
public sealed record CrashGroup(string Application, int Count, DateTimeOffset Last);

/// <summary>Disk errors of one device between the first and last occurrence.</summary>
public sealed record DiskErrorGroup(string Device, int Count, DateTimeOffset First, DateTimeOffset Last)
{
    /// <summary>
    /// Negative when Last precedes First, since nothing here orders the two. For a single event
    /// with First equal to Last, the span is zero even though Count is one.
    /// </summary>
    public TimeSpan Span => Last - First;
}
