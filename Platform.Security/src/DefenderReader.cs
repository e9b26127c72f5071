using System.Management;
using Platform.Core.Inventory;
using Platform.Windows;

namespace Platform.Security;

/// <summary>Reads the Defender engine's current state and its own detection history over WMI.</summary>
public static class DefenderReader
{
    private const string Ns = @"root\Microsoft\Windows\Defender";
    private const uint Never = 0xFFFFFFFF;

    /// <summary>Reports a failure when the provider is absent; never fabricates a state.</summary>
    public static Collected<DefenderStatus> ReadStatus()
    {
        List<string> diag = [];
        DefenderStatus? status = null;
        // If several status rows come back, the last one wins. A missing boolean counts as false,
        // except tamper protection, which stays nullable.
        Wmi.Each(Ns, "SELECT * FROM MSFT_MpComputerStatus", o =>
        {
            status = new DefenderStatus(
                Bool(o, "AntivirusEnabled") ?? false,
                Bool(o, "RealTimeProtectionEnabled") ?? false,
                Bool(o, "BehaviorMonitorEnabled") ?? false,
                Bool(o, "IsTamperProtected"),
                Days(o, "AntivirusSignatureAge"),
                Date(o, "AntivirusSignatureLastUpdated"),
                Days(o, "QuickScanAge"),
                Days(o, "FullScanAge"),
                Text(o, "AMRunningMode") ?? "Unknown",
                Text(o, "AMProductVersion"));
        }, diag);
        // With no status row, the diagnostics are joined into the failure message, or a generic
        // absence message is used.
        return status is null
            ? Collected<DefenderStatus>.Fail(
                diag.Count > 0 ? string.Join("; ", diag) : "Microsoft Defender did not report a status (it may be removed or replaced).")
            : Collected<DefenderStatus>.Ok(status);
    }

    /// <summary>
    /// Each recorded detection, joined to its threat definition's own name and severity, plus the catalogued
    /// threats that are still active but have no detection row.
    /// </summary>
    public static Collected<IReadOnlyList<ThreatDetection>> ReadDetections()
    {
        List<string> diag = [];
        var threats = new Dictionary<long, (string Name, int Severity, bool CatalogActive)>();
        Wmi.Each(Ns, "SELECT ThreatID, ThreatName, SeverityID, IsActive FROM MSFT_MpThreat", o =>
        {
            if (Long(o, "ThreatID") is { } id)
            {
                // A later row with the same ThreatID overwrites an earlier one. A missing name
                // becomes "Threat {id}" and a missing severity becomes 0.
                threats[id] = (Text(o, "ThreatName") ?? $"Threat {id}", (int)(Long(o, "SeverityID") ?? 0), Bool(o, "IsActive") ?? false);
            }
        }, diag);

        List<ThreatDetection> list = [];
        HashSet<long> seenIds = [];
        Wmi.Each(Ns, "SELECT ThreatID, InitialDetectionTime, Resources, ThreatStatusID FROM MSFT_MpThreatDetection", o =>
        {
            if (Long(o, "ThreatID") is not { } id)
            {
                return;
            }
            seenIds.Add(id);
            // For an ID not in the catalog, def is the default tuple, so its name is null
            // (replaced below), severity is 0 and the active flag is false.
            threats.TryGetValue(id, out var def);
            var resources = Prop(o, "Resources") as string[];
            var status = Long(o, "ThreatStatusID");
            list.Add(new ThreatDetection(def.Name ?? $"Threat {id}", def.Severity, def.CatalogActive,
                Date(o, "InitialDetectionTime"), resources is { Length: > 0 } ? resources[0] : null,
                StatusName((int)(status ?? 0))));
        }, diag);

        // A catalogued, still-active threat with no detection row at all is reported as active from the
        // catalog alone rather than dropped.
        foreach (var (id, def) in threats)
        {
            if (def.CatalogActive && !seenIds.Contains(id))
            {
                list.Add(new ThreatDetection(def.Name, def.Severity, true, null, null, "active"));
            }
        }

        // Genuinely no threat exposure is not an error. Surface diagnostics only when no data could be read.
        return list.Count == 0 && diag.Count > 0 ? Collected<IReadOnlyList<ThreatDetection>>.Fail(string.Join("; ", diag))
            : Collected<IReadOnlyList<ThreatDetection>>.Ok(list);
    }

    public static string StatusName(int id) => id switch
    {
        1 => "detected",
        2 => "cleaned",
        3 => "quarantined",
        4 => "removed",
        5 => "allowed",
        6 => "blocked",
        102 => "quarantine failed",
        103 => "removal failed",
        104 => "allow failed",
        105 => "abandoned",
        107 => "block failed",
        _ => "unknown"
    };

    internal static object? Prop(ManagementBaseObject o, string name)
    {
        // A property absent from the object's class throws ManagementException, which is turned
        // into null.
        try { return o[name]; }
        catch (ManagementException) { return null; } // an object without this property.
    }

    private static string? Text(ManagementBaseObject o, string name) => Prop(o, name)?.ToString();

    private static bool? Bool(ManagementBaseObject o, string name) => Prop(o, name) is bool b ? b : null;

    private static long? Long(ManagementBaseObject o, string name)
    {
        try { return Prop(o, name) is { } v ? Convert.ToInt64(v) : null; }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>Days since the event; 0xFFFFFFFF is Defender's own "never" sentinel, surfaced as unreadable rather than as 4 billion days.</summary>
    private static int? Days(ManagementBaseObject o, string name) =>
        Long(o, name) is { } v && v is >= 0 and < Never && v < 100000 ? (int)v : null;

    private static DateTimeOffset? Date(ManagementBaseObject o, string name)
    {
        var raw = Prop(o, name) as string;
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }
        try
        {
            // Parses the WMI DMTF datetime string; a value out of range gives null rather than
            // throwing.
            return ManagementDateTimeConverter.ToDateTime(raw);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
