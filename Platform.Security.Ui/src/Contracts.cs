using System.IO;
using Platform.Core.Diagnostics;
using Platform.Core.Software;

namespace Platform.Security.Ui;

/// <summary>
/// What this plugin needs from the shell. Audit events and navigation only; no roots,
/// no products, no registry writes.
/// </summary>
public interface ISecurityHost
{
    /// <summary>
    /// Installed programs for the Changes tab's owner name match. May be null when the host
    /// does not have the list; that is a weaker check, never a blocked one.
    /// </summary>
    IReadOnlyList<InstalledApp>? InstalledPrograms => null;

    /// <summary>Is this session allowed to change anything?</summary>
    bool ChangesEnabled => false;

    /// <summary>Why it is off, for the page. Only used when ChangesEnabled is false.</summary>
    string ChangesOffReason => "Changes to Windows are switched off.";

    /// <summary>
    /// Where this plugin keeps its own data. May be null when the host has none.
    /// </summary>
    string? DataDirectory => null;

    /// <summary>
    /// Event names and payloads here are the audit trail for actions taken from this page; action
    /// ids logged through it are meant to stay stable.
    /// </summary>
    void Audit(string evt, object data);

    /// <summary>
    /// Navigate to another tab on the host page, matched by action id. Returns false when
    /// no tab claims the id. OPEN_STARTUP, OPEN_LIVE_MONITOR and OPEN_UNINSTALLER are
    /// host-owned for exactly this reason: this plugin never opens their plugins.
    /// </summary>
    bool OpenHostPage(string actionId);

    /// <summary>Tells the host that a check run has finished.</summary>
    void CheckCompleted(ThreatScanResult result);
}

/// <summary>
/// Finding remediation, allow-listed by id. This plugin opens documented pages, the
/// built-in admin tools, and its own detail surfaces; it never changes the protections.
/// </summary>
public static class SecurityActions
{
    public const string OpenWindowsSecurity = "OPEN_WINDOWS_SECURITY";
    public const string RunDefenderScan = "RUN_DEFENDER_SCAN";
    public const string OpenWindowsUpdate = "OPEN_WINDOWS_UPDATE";
    public const string OpenStartup = "OPEN_STARTUP";
    public const string OpenLiveMonitor = "OPEN_LIVE_MONITOR";
    public const string ReviewHostsFile = "REVIEW_HOSTS_FILE";
    public const string OpenTaskScheduler = "OPEN_TASK_SCHEDULER";
    public const string OpenServices = "OPEN_SERVICES";
    public const string OpenProxySettings = "OPEN_PROXY_SETTINGS";
    public const string OpenUninstaller = "OPEN_UNINSTALLER";

    /// <summary>
    /// Keys must equal each action's own Id; the page looks actions up by id, and ordinal
    /// comparison makes "open_startup" a miss rather than a match.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SecurityAction> All =
        new Dictionary<string, SecurityAction>(StringComparer.Ordinal)
        {
            [OpenWindowsSecurity] = new(OpenWindowsSecurity, "Open Windows Security",
                "Opens the Windows Security app."),
            // Scanning changes the machine, so it goes through the scan tab and its confirmed
            // scan step instead of launching a scanner from a findings table.
            [RunDefenderScan] = new(RunDefenderScan, "Go to Scan",
                "Opens the Scan tab on this page, where Microsoft Defender can scan after you confirm."),
            [OpenWindowsUpdate] = new(OpenWindowsUpdate, "Open Windows Update",
                "Opens Windows Update settings, where definitions are updated."),
            [OpenStartup] = new(OpenStartup, "Review start-up programs",
                "Opens the start-up list in Performance Optimizer."),
            [OpenLiveMonitor] = new(OpenLiveMonitor, "Open Live Monitor",
                "Shows running programs with their location and signature."),
            [ReviewHostsFile] = new(ReviewHostsFile, "Show the hosts file",
                "Shows the hosts file in Explorer so you can read it. This app never edits it."),
            [OpenTaskScheduler] = new(OpenTaskScheduler, "Open Task Scheduler",
                "Opens the Windows Task Scheduler so you can look at the task. Nothing is changed from here."),
            [OpenServices] = new(OpenServices, "Open Services",
                "Opens the Windows Services list so you can look at the service. Nothing is changed from here."),
            [OpenProxySettings] = new(OpenProxySettings, "Open proxy settings",
                "Opens the Windows proxy settings page so you can look at them."),
            [OpenUninstaller] = new(OpenUninstaller, "Review in Uninstaller",
                "Opens the Uninstaller page so you can decide whether to keep the program."),
        };

    /// <summary>
    /// Ids that the host opens on its own page rather than this plugin.
    /// </summary>
    public static readonly IReadOnlySet<string> HostOwned = new HashSet<string>(StringComparer.Ordinal)
    {
        OpenStartup, OpenLiveMonitor, OpenUninstaller,
    };
}

/// <summary>
/// The fixed set of actions this plugin can offer. Ids are stable and logged; labels and
/// descriptions feed the page. Nothing here writes, so these are navigation and reviewing.
/// </summary>
public sealed record SecurityAction(string Id, string Label, string Description);

/// <summary>
/// Things this plugin opens, kept to documented URIs and built-in admin tools. No command
/// lines and no arguments reach the launcher beyond fixed file names under System32.
/// </summary>
public static class SecurityLauncher
{
    /// <summary>The system hosts file. Opened for reading only; this plugin never writes it.</summary>
    public static string HostsPath =>
        Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>
    /// Case is ignored because URI schemes are case-insensitive, so "WindowsDefender:" is accepted
    /// like "windowsdefender:".
    /// </summary>
    private static readonly HashSet<string> AllowedUris = new(StringComparer.OrdinalIgnoreCase)
    {
        "windowsdefender:",
        // Windows Defender's own threat history page.
        "windowsdefender://threat",
        "ms-settings:windowsupdate",
        "ms-settings:network-proxy",
    };

    // Built-in MMC consoles under System32. Both are read-mostly tools: changes there are
    // made by the person in those tools, not by this app.
    private static readonly HashSet<string> AllowedConsoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "taskschd.msc",
        "services.msc",
    };

    public static void OpenUri(string uri)
    {
        // Only whole URIs on the list pass. A prefix match would let arbitrary query text or a
        // different ms-settings page through, so "ms-settings:windowsupdate-action" is rejected.
        if (!AllowedUris.Contains(uri))
            throw new InvalidOperationException($"URI not in the allow-list: {uri}");
        var psi = new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true };
        // With shell execute the process may be null when an existing app handles the URI; the
        // handle is disposed at once because nothing here waits on or tracks the launched process.
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Opens a built-in admin console at the usual place. Only names on the allow-list
    /// are accepted, and the file always lives under the system directory.
    /// </summary>
    public static void OpenConsole(string msc)
    {
        // The name must match an allow-list entry exactly, ignoring case. A path, extra arguments
        // or any other console name throws before anything is started.
        if (!AllowedConsoles.Contains(msc))
            throw new InvalidOperationException($"Console not in the allow-list: {msc}");
        var psi = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "mmc.exe")) { UseShellExecute = true };
        // The console path is built from the system directory, so a file with the same name
        // elsewhere on the path or in the working folder is never loaded by mmc.
        psi.ArgumentList.Add(Path.Combine(Environment.SystemDirectory, msc));
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Shows the hosts file in Explorer, selected so the person can read it. When the file
    /// is missing, its folder is opened instead. This app never edits hosts.
    /// </summary>
    public static void RevealHostsFile()
    {
        var psi = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            // Explorer is started directly by full path, not through the shell, so the hosts path
            // can never be resolved as a document and opened in an editor.
            UseShellExecute = false,
        };
        // When the hosts file exists, Explorer opens its folder with the file selected; otherwise
        // only the folder path is passed. The "/select," prefix and path travel as one argument,
        // so no comma or space splitting happens here.
        psi.ArgumentList.Add(File.Exists(HostsPath) ? "/select," + HostsPath : Path.GetDirectoryName(HostsPath)!);
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }
}

/// <summary>
/// One row on the scan page. Carries the structured check so the row can grow bounded
/// detail later without changing its shape.
/// </summary>
public sealed record ThreatCheckRow(CheckResult Check)
{
    public string Name => Check.Name;
    /// <summary>
    /// Any outcome not listed, including values added later, reads as "Failed" rather than
    /// throwing.
    /// </summary>
    public string OutcomeText => Check.Outcome switch
    {
        CheckOutcome.Pass => "Passed",
        CheckOutcome.Finding => Check.Findings.Count == 1 ? "1 finding" : $"{Check.Findings.Count} findings",
        CheckOutcome.NotApplicable => "Not applicable",
        CheckOutcome.NotRun => "Did not run",
        _ => "Failed",
    };
    public string Reason => Check.Reason;
    /// <summary>
    /// A check with no findings reads as Info; otherwise the row takes the worst finding, so one
    /// high and two low findings show as high.
    /// </summary>
    public Severity Severity =>
        Check.Findings.Count == 0 ? Severity.Info : Check.Findings.Max(f => f.Severity);
}

/// <summary>
/// A finding's remediation, rendered as a button. These open documented pages or the
/// built-in tools and never change the machine's protections.
/// </summary>
public sealed record ThreatActionButton(string Id, string Label, string Description, CommunityToolkit.Mvvm.Input.IRelayCommand Command);
