/*
 * Immutable records hold one monitoring reading: per-process figures in ProcessSample and
 * machine-wide figures in SystemSample. MonitorSnapshot pairs one SystemSample with a read-only
 * list of ProcessSample values.
 */
namespace Platform.Windows;

public sealed record ProcessSample(
    int Pid,
    string Name,
    string? Path,
    int SessionId,
    double CpuPercent,
    long PrivateBytes,
    long WorkingSetBytes,
    double IoReadBytesPerSec,
    double IoWriteBytesPerSec,
    double GpuPercent,
    int Threads,
    int Handles,
    DateTime? StartTime,
    bool HasWindow,
    string? WindowTitle,
    bool AccessDenied);

/// <summary>
/// GpuPercent is nullable here, unlike in ProcessSample, so an absent reading stays distinct from
/// zero.
/// </summary>
public sealed record SystemSample(
    DateTime At,
    double CpuPercent,
    ulong MemTotal,
    ulong MemAvailable,
    ulong CommitTotal,
    ulong CommitLimit,
    double DiskActivePercent,
    double DiskReadBytesPerSec,
    double DiskWriteBytesPerSec,
    double NetSendBytesPerSec,
    double NetReceiveBytesPerSec,
    double? GpuPercent,
    int ProcessCount,
    double SamplerCpuPercent);

/// <summary>
/// Record equality compares Processes by reference, so two snapshots holding equal samples in
/// different list instances are unequal.
/// </summary>
public sealed record MonitorSnapshot(
    SystemSample System,
    IReadOnlyList<ProcessSample> Processes);
