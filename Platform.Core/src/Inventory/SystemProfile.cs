using System;
using System.Collections.Generic;

namespace Platform.Core.Inventory;

/// <summary>
/// Identity summary for the machine a scan is running on.
/// </summary>
/// <param name="MachineName">Host name.</param>
/// <param name="OsCaption">OS name.</param>
/// <param name="Edition">OS edition (e.g. "Windows 11 Pro").</param>
/// <param name="DisplayVersion">OS display version (e.g. "23H2"); may be empty on older builds.</param>
/// <param name="Build">OS build number.</param>
/// <param name="Architecture">Process architecture (e.g. "X64").</param>
/// <param name="Uptime">Time since last boot.</param>
/// <param name="IsElevated">Whether this scan process has administrator rights.</param>
/// <param name="Manufacturer">Computer manufacturer.</param>
/// <param name="Model">Computer model.</param>
/// <param name="BiosVersion">BIOS version.</param>
/// <param name="CpuName">CPU model name.</param>
/// <param name="CpuCores">Physical core count.</param>
/// <param name="CpuLogicalProcessors">Logical processor count.</param>
/// <param name="TotalMemoryBytes">Total physical memory.</param>
/// <param name="AvailableMemoryBytes">Free physical memory.</param>
/// <param name="Gpus">Video controller names.</param>
/// <param name="Volumes">Logical volumes.</param>
/// <param name="PhysicalDisks">Physical disks.</param>
/// <param name="CollectionErrors">Names of inventory providers that failed.</param>
public sealed record SystemProfile(
    string MachineName,
    string OsCaption,
    string Edition,
    string DisplayVersion,
    string Build,
    string Architecture,
    TimeSpan Uptime,
    bool IsElevated,
    string Manufacturer,
    string Model,
    string BiosVersion,
    string CpuName,
    int CpuCores,
    int CpuLogicalProcessors,
    ulong TotalMemoryBytes,
    ulong AvailableMemoryBytes,
    IReadOnlyList<string> Gpus,
    IReadOnlyList<VolumeInfo> Volumes,
    IReadOnlyList<PhysicalDiskInfo> PhysicalDisks,
    IReadOnlyList<string> CollectionErrors)
{
    /// <summary>Fraction of physical memory currently in use.</summary>
    public double MemoryUsedFraction =>
        TotalMemoryBytes == 0 ? 0.0 : 1.0 - (double)AvailableMemoryBytes / TotalMemoryBytes;
}
