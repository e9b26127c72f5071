namespace Platform.Core.Inventory;

/// <summary>Read-only Windows update-health snapshot.</summary>
public sealed record UpdateStatus(bool? PendingReboot, IReadOnlyList<string> PendingRebootReasons, DateTimeOffset? LastSuccessfulUpdate, string? UpdateHistoryError);

/// <summary>Structured collector result: value plus optional failure.</summary>
public sealed record Collected<T>(T? Value, string? Error) where T : class
{
    /// <summary>
    /// Ok and Fail each set exactly one of Value and Error, so a non-null Error marks failure.
    /// </summary>
    public static Collected<T> Ok(T value) => new(value, null);
    public static Collected<T> Fail(string error) => new(null, error);
}
