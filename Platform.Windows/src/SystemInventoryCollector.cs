/*
 * Builds one SystemProfile by reading the operating system, hardware, physical disks, volumes and
 * the CurrentVersion registry key in a fixed order on a thread-pool task. Each source fills local
 * variables, and each failure becomes a text entry in one shared error list instead of stopping
 * the run. Query wraps every WMI read so that bad rows and query failures land in that list under
 * the class name. After all sources, the result fails only when both the caption and the volume
 * list are empty; otherwise the profile carries whatever was read plus the errors.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Platform.Windows;

using Platform.Core.Inventory;

/// <summary>
/// Reads the machine's identity, memory, volumes and physical disks: WMI <c>Win32_OperatingSystem</c>,
/// <c>Win32_ComputerSystem</c>, <c>Win32_BIOS</c>, <c>Win32_Processor</c>, <c>Win32_VideoController</c>
/// and <c>MSFT_PhysicalDisk</c>, the <c>CurrentVersion</c> registry key and <see cref="DriveInfo"/>.
/// A source that fails is named in <see cref="SystemProfile.CollectionErrors"/>; Fail only when
/// neither the operating system nor any volume could be read.
/// </summary>
public sealed class SystemInventoryCollector
{
    public Task<Collected<SystemProfile>> CollectAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Shared by every step below and handed to the profile at the end, so a partial result
            // still says which sources were missing.
            var errors = new List<string>();

            string caption = "", build = "";
            ulong total = 0, available = 0;
            DateTime? lastBoot = null;
            Query("Win32_OperatingSystem", "SELECT Caption, BuildNumber, TotalVisibleMemorySize, FreePhysicalMemory, LastBootUpTime FROM Win32_OperatingSystem", o =>
            {
                caption = Wmi.Str(o, "Caption")?.Trim() ?? "";
                build = Wmi.Str(o, "BuildNumber") ?? "";
                // Both memory figures come in kilobytes.
                total = Wmi.U64(o, "TotalVisibleMemorySize") * 1024;
                available = Wmi.U64(o, "FreePhysicalMemory") * 1024;
                if (Wmi.Str(o, "LastBootUpTime") is { Length: > 0 } boot)
                {
                    lastBoot = ManagementDateTimeConverter.ToDateTime(boot);
                }
            }, errors);
            // Cancellation is checked only between groups of queries, so a query already running
            // completes first.
            ct.ThrowIfCancellationRequested();

            string manufacturer = "", model = "", bios = "";
            Query("Win32_ComputerSystem", "SELECT Manufacturer, Model FROM Win32_ComputerSystem", o =>
            {
                manufacturer = Wmi.Str(o, "Manufacturer")?.Trim() ?? "";
                model = Wmi.Str(o, "Model")?.Trim() ?? "";
            }, errors);
            Query("Win32_BIOS", "SELECT SMBIOSBIOSVersion FROM Win32_BIOS",
                o => bios = Wmi.Str(o, "SMBIOSBIOSVersion")?.Trim() ?? "", errors);

            string cpu = "";
            int cores = 0, logical = 0;
            Query("Win32_Processor", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", o =>
            {
                // Counts add up over sockets; the name is the first processor's.
                if (cpu.Length == 0) cpu = Wmi.Str(o, "Name")?.Trim() ?? "";
                // Summed over every processor row, so a two-socket board with 8 cores each gives
                // 16.
                cores += (int)Wmi.U64(o, "NumberOfCores");
                logical += (int)Wmi.U64(o, "NumberOfLogicalProcessors");
            }, errors);
            // Only the logical count has a fallback; when WMI returns no processor rows, cores
            // stays 0.
            if (logical == 0) logical = Environment.ProcessorCount;

            var gpus = new List<string>();
            Query("Win32_VideoController", "SELECT Name FROM Win32_VideoController",
                o => { if (Wmi.Str(o, "Name") is { Length: > 0 } n) gpus.Add(n.Trim()); }, errors);
            ct.ThrowIfCancellationRequested();

            var disks = new List<PhysicalDiskInfo>();
            Query("MSFT_PhysicalDisk", "SELECT FriendlyName, MediaType, BusType, Size, HealthStatus, OperationalStatus FROM MSFT_PhysicalDisk",
                o => disks.Add(Disk(o)), errors, @"root\Microsoft\Windows\Storage");

            var volumes = Volumes(errors);

            // The display version ("23H2") and the update revision live only in the registry.
            string displayVersion = "", edition = "";
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                // DisplayVersion is preferred, and ReleaseId is used when DisplayVersion is absent
                // or not a string.
                displayVersion = key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string ?? "";
                edition = key?.GetValue("EditionID") as string ?? "";
                // WMI's BuildNumber wins; the registry's build fills in only when the WMI query
                // gave nothing.
                if (build.Length == 0) build = key?.GetValue("CurrentBuildNumber") as string ?? "";
                // Appends the update revision only when it is a DWORD, e.g. build "22631" with UBR
                // 2861 becomes "22631.2861".
                if (build.Length > 0 && key?.GetValue("UBR") is int ubr) build += "." + ubr;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                errors.Add("CurrentVersion registry key: " + ex.Message);
            }

            // When WMI fails entirely but drives are readable, the result is still Ok, with the
            // failures listed in its errors.
            if (caption.Length == 0 && volumes.Count == 0)
            {
                return Collected<SystemProfile>.Fail(string.Join("; ", errors));
            }

            bool elevated;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }

            // Falls back to the time since system start (Environment.TickCount64, in milliseconds)
            // when no boot time could be read.
            var uptime = lastBoot is { } boot ? DateTime.Now - boot : TimeSpan.FromMilliseconds(Environment.TickCount64);
            return Collected<SystemProfile>.Ok(new SystemProfile(
                Environment.MachineName, caption, edition, displayVersion, build,
                RuntimeInformation.OSArchitecture.ToString(), uptime, elevated,
                manufacturer, model, bios, cpu, cores, logical, total, available,
                gpus, volumes, disks, errors));
        }, ct);

    /// <summary>Runs one query; a failure is recorded under the class name.</summary>
    private static void Query(string wmiClass, string wql, Action<ManagementBaseObject> row, List<string> errors,
        string scope = @"root\cimv2")
    {
        // Also passed to Wmi.Each, so whatever that method records there gets the same
        // de-duplication and class-name prefix as row errors.
        var gaps = new List<string>();
        Wmi.Each(scope, wql, o =>
        {
            try { row(o); }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                gaps.Add(ex.Message);
            }
        }, gaps);
        // Distinct keeps one copy of a message repeated on many rows, e.g. three failing processor
        // rows give a single "Win32_Processor: …" entry.
        errors.AddRange(gaps.Distinct().Select(g => wmiClass + ": " + g));
    }

    /// <summary>MSFT_PhysicalDisk reports numbers; these are the words the rules compare.</summary>
    private static PhysicalDiskInfo Disk(ManagementBaseObject o)
    {
        // Any code outside the listed values maps to "Unspecified", and the bus, health and state
        // maps below fall back to "Unknown".
        var media = Wmi.U64(o, "MediaType") switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unspecified" };
        var bus = Wmi.U64(o, "BusType") switch
        {
            1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "1394", 5 => "SSA", 6 => "Fibre Channel", 7 => "USB",
            8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC", 14 => "Virtual",
            15 => "File Backed Virtual", 16 => "Storage Spaces", 17 => "NVMe", 18 => "SCM", 19 => "UFS",
            _ => "Unknown",
        };
        var health = Wmi.U64(o, "HealthStatus") switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" };
        // A disk may report several states at once; a value that is not a ushort array yields an
        // empty list.
        var states = (o["OperationalStatus"] as ushort[] ?? []).Select(s => s switch
        {
            2 => "OK", 3 => "Degraded", 4 => "Stressed", 5 => "Predictive Failure", 6 => "Error",
            7 => "Non-Recoverable Error", 8 => "Starting", 9 => "Stopping", 10 => "Stopped", 11 => "In Service",
            12 => "No Contact", 13 => "Lost Communication", 14 => "Aborted", 15 => "Dormant",
            16 => "Supporting Entity in Error", 17 => "Completed", 18 => "Power Mode", 0xD00D => "Transient Error",
            0xD010 => "Online", 0xD011 => "Not Ready", 0xD012 => "No Media", 0xD013 => "Offline", 0xD014 => "Failed",
            _ => "Unknown",
        }).ToList();
        return new PhysicalDiskInfo(Wmi.Str(o, "FriendlyName") ?? "", media, bus, Wmi.U64(o, "Size"), health, states);
    }

    private static List<VolumeInfo> Volumes(List<string> errors)
    {
        // The root of the system directory, e.g. "C:\", which is compared case-insensitively with
        // each drive name to mark the system volume.
        var system = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
        var volumes = new List<VolumeInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // An empty card reader or disc drive is not ready and has no sizes.
                if (!drive.IsReady) continue;
                volumes.Add(new VolumeInfo(drive.Name, drive.VolumeLabel, drive.DriveFormat, drive.DriveType.ToString(),
                    (ulong)drive.TotalSize, (ulong)drive.AvailableFreeSpace,
                    string.Equals(drive.Name, system, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable drive is noted and skipped, so the remaining drives are still
                // listed.
                errors.Add($"Volume {drive.Name}: {ex.Message}");
            }
        }
        return volumes;
    }
}
