using System.Collections.Generic;

namespace Platform.Core.Inventory;

/// <summary>
/// A physical storage device.
/// </summary>
/// <param name="FriendlyName">Human name reported by the device.</param>
/// <param name="MediaType">Media type, e.g. "HDD", "SSD", "SCM", "Unspecified".</param>
/// <param name="BusType">Interconnect, e.g. "SATA", "NVMe", "USB".</param>
/// <param name="SizeBytes">Physical size.</param>
/// <param name="HealthStatus">Health, e.g. "Healthy", "Warning", "Unhealthy".</param>
/// <param name="OperationalStatus">Operational state words, e.g. ["OK"] or ["Degraded", "Predictive Failure"].</param>
public sealed record PhysicalDiskInfo(
    string FriendlyName,
    string MediaType,
    string BusType,
    ulong SizeBytes,
    string HealthStatus,
    IReadOnlyList<string> OperationalStatus);
