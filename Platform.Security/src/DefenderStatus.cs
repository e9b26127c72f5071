namespace Platform.Security;

/// <summary>
/// The state of Windows Security, with Microsoft Defender as the installed antivirus: whether it is enabled, whether real time
/// protection and behaviour monitoring are on, and how old its signatures are. The values are plain values so the record stays
/// free of WMI.
/// </summary>
public sealed record DefenderStatus(bool AntivirusEnabled, bool RealTimeProtection, bool BehaviorMonitoring,
    bool? TamperProtected, int? SignatureAgeDays, DateTimeOffset? SignaturesUpdated,
    int? QuickScanAgeDays, int? FullScanAgeDays, string RunningMode, string EngineVersion)
{
    /// <summary>
    /// Passive or EDR running modes count as passive, matched anywhere in the mode text and without
    /// regard to case, so a mode naming either word sets this even if other words are around it.
    /// </summary>
    public bool IsPassive => RunningMode.Contains("Passive", StringComparison.OrdinalIgnoreCase) || RunningMode.Contains("EDR", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A threat Windows Security's antimalware detected. <see cref="Active"/> is whether the threat is still present;
/// <see cref="Status"/> is what happened to it: removed, quarantined, allowed or still identified.
/// </summary>
public sealed record ThreatDetection(string ThreatName, int SeverityId, bool Active, DateTimeOffset? DetectedAt,
    string Resource, string Status);
