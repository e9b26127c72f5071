using Platform.Core.Inventory;
using Platform.Core.Monitoring;
using Platform.Core.Software;

namespace Platform.Security;

/// <summary>
/// The folders the threat check weighs paths against.
/// </summary>
public sealed record ThreatEnvironment(string WindowsDir, string TempDir, string DownloadsDir, string PublicDir, string UserProfileDir)
{
    /// <summary>The folders of this machine and the current user.</summary>
    public static ThreatEnvironment Current()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Path.GetTempPath(),
            Path.Combine(profile, "Downloads"),
            Environment.GetEnvironmentVariable("PUBLIC") ?? "",
            profile);
    }

    /// <summary>Where a file sits: the recycle bin, the temporary folder, Downloads, the public folder, elsewhere in the user's profile, or anywhere else.</summary>
    public LocationRisk RiskOf(string path) =>
        path.Contains(@"\$Recycle.Bin\", StringComparison.OrdinalIgnoreCase) ? LocationRisk.RecycleBin
        : Under(path, TempDir) ? LocationRisk.Temp
        : Under(path, DownloadsDir) ? LocationRisk.Downloads
        : Under(path, PublicDir) ? LocationRisk.PublicFolder
        : Under(path, UserProfileDir) ? LocationRisk.UserData
        : LocationRisk.Normal;

    private static bool Under(string path, string folder)
        => folder.Length > 0 && path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Everything one threat check read, as the rules, the reputation lookup and the fix planner see
/// it. An input left null was not read, and its check reports that it did not run.
/// </summary>
public sealed record ThreatInputs(
    ThreatEnvironment Environment,
    Collected<DefenderStatus> Defender,
    Collected<IReadOnlyList<AutostartSubject>> Autostart,
    Collected<IReadOnlyList<ProcessIdentity>> Running)
{
    /// <summary>Security Center's view, used to tell whether another antivirus is on.</summary>
    public SecurityStatus? Security { get; init; }

    public Collected<IReadOnlyList<ThreatDetection>>? Detections { get; init; }

    public Collected<WindowsProtections>? Protections { get; init; }

    /// <summary>Programs and Features; null when the host has not read the list.</summary>
    public IReadOnlyList<InstalledApp>? Programs { get; init; }

    /// <summary>The text of the hosts file.</summary>
    public Collected<string>? Hosts { get; init; }

    public Collected<IReadOnlyList<ScheduledTaskSubject>>? Tasks { get; init; }

    public Collected<IReadOnlyList<ServiceSubject>>? Services { get; init; }

    public Collected<HijackPoints>? Hijacks { get; init; }

    public Collected<NetworkHijackSettings>? Network { get; init; }
}
