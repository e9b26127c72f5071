/*
 * Queries WMI on a thread-pool task for Plug and Play entities with a non-zero
 * ConfigManagerErrorCode, turning each row into a DeviceProblem with fallbacks for a missing name
 * or class.
 */
using System.Management;

namespace Platform.Windows;

using Platform.Core.Inventory;

/// <summary>
/// Finds Device Manager entries with a non-zero problem code via
/// <c>Win32_PnPEntity.ConfigManagerErrorCode</c>, i.e. devices that are failing right now.
/// </summary>
public sealed class DeviceCollector
{
    public Task<Collected<IReadOnlyList<DeviceProblem>>> CollectAsync(CancellationToken ct)
    {
        return Task.Run<Collected<IReadOnlyList<DeviceProblem>>>(() =>
        {
            var gaps = new List<string>();
            var problems = new List<DeviceProblem>();

            Wmi.Each(
                "root\\cimv2",
                "SELECT Name, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0",
                o => problems.Add(new DeviceProblem(
                    Name: Wmi.Str(o, "Name") ?? "Unknown device",
                    DeviceClass: Wmi.Str(o, "PNPClass") ?? "",
                    ErrorCode: (int)Wmi.U64(o, "ConfigManagerErrorCode"))),
                gaps);

            // Failure is reported only when Wmi.Each recorded gaps and no device was read; with
            // one gap and two problems, the result is Ok with both, and the gap text is dropped.
            return gaps.Count > 0 && problems.Count == 0
                ? Collected<IReadOnlyList<DeviceProblem>>.Fail(string.Join("; ", gaps))
                : Collected<IReadOnlyList<DeviceProblem>>.Ok(problems);
        }, ct);
    }
}
