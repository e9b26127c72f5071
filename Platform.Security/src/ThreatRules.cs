using System.Net;
using Platform.Core.Diagnostics;
using Platform.Core.Monitoring;

namespace Platform.Security;

/// <summary>
/// The threat check's rules: each turns one part of <see cref="ThreatInputs"/> into one
/// <see cref="CheckResult"/>. THR-001 is the key check, whether Microsoft Defender protects the PC;
/// without it the report's verdict is Unknown. An input that was not read gives a check that did
/// not run, never a passed one.
/// </summary>
/// <remarks>
/// The evidence of every finding names what the fixes act on: the file's full path (THR-006, 007,
/// 009, 010), the entry's name (THR-006), the task path (THR-009), and for the proxy an evidence
/// summary beginning "ProxyEnable" or "AutoConfigURL" (THR-012).
/// </remarks>
public static class ThreatRules
{
    /// <summary>Definitions older than this many days are reported.</summary>
    public const int MaxSignatureAgeDays = 7;

    /// <summary>
    /// These action names are shared by many findings. A finding lists its actions in the order
    /// they are given to Make.
    /// </summary>
    private const string OpenWindowsSecurity = "OPEN_WINDOWS_SECURITY";
    private const string RunDefenderScan = "RUN_DEFENDER_SCAN";

    /// <summary>Microsoft Defender's name for its SeverityID.</summary>
    public static string SeverityName(int defenderSeverityId) => defenderSeverityId switch
    {
        1 => "Low",
        2 => "Moderate",
        4 => "High",
        5 => "Severe",
        _ => "Unknown",
    };

    /// <summary>Every check, THR-001 to THR-012, in order.</summary>
    public static IReadOnlyList<CheckResult> Evaluate(ThreatInputs i, DateTimeOffset now) =>
    [
        Defender(i, now), Detections(i, now), Protections(i, now), DefenderSettings(i, now),
        UnwantedPrograms(i, now), Autostart(i, now), Running(i, now), Hosts(i, now),
        Tasks(i, now), Services(i, now), Hijacks(i, now), Network(i, now),
    ];

    private static CheckResult Defender(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-001", name = "Microsoft Defender antivirus";
        if (i.Defender.Value is not { } d)
            return NotRun(id, name, "Microsoft Defender's status could not be read: " + i.Defender.Error);
        const string source = "WMI MSFT_MpComputerStatus";
        List<Finding> found = [];
        // Disabled and passive are treated alike. This branch always returns, so the real-time,
        // behaviour, tamper and definition settings are judged only when Defender is the antivirus
        // in use.
        if (!d.AntivirusEnabled || d.IsPassive)
        {
            // Defender steps back when another antivirus registers with Security Center; without
            // Security Center's list there is no telling whether one did.
            if (i.Security is not { SecurityCenterAvailable: true } security)
                return NotRun(id, name, "Microsoft Defender is not the active antivirus, and Windows Security's list of antivirus products could not be read.");
            // Security Center may list Defender among its products. Any name containing "Defender"
            // is left out, so Defender can never count as the other antivirus.
            var others = security.Antivirus
                .Where(a => a.Enabled && !a.Name.Contains("Defender", StringComparison.OrdinalIgnoreCase)).Select(a => a.Name).ToList();
            // Another enabled antivirus makes this an Info note. No other antivirus makes it High,
            // the one case where the PC has no antivirus at all.
            found.Add(others.Count > 0
                ? Make(id, Severity.Info, Certainty.Confirmed, "Another antivirus protects this PC",
                    $"Microsoft Defender is not the active antivirus; Windows Security reports {string.Join(", ", others)} as on. Its own scans and settings apply.",
                    [new(EvidenceKind.Wmi, source, $"AntivirusEnabled = {d.AntivirusEnabled}, AMRunningMode = {d.RunningMode}", now)], OpenWindowsSecurity)
                : Make(id, Severity.High, Certainty.Confirmed, "Microsoft Defender antivirus is off",
                    "No antivirus is protecting this PC: Microsoft Defender is off and Windows Security reports no other antivirus that is on. Turn Defender on in Windows Security.",
                    [new(EvidenceKind.Wmi, source, $"AntivirusEnabled = {d.AntivirusEnabled}, AMRunningMode = {d.RunningMode}", now)], OpenWindowsSecurity));
            return Result(id, name, found);
        }
        if (!d.RealTimeProtection)
            found.Add(Make(id, Severity.High, Certainty.Confirmed, "Real-time protection is off",
                "Microsoft Defender only finds threats when a scan runs; files are not checked as they are opened or downloaded. Turn real-time protection on in Windows Security.",
                [new(EvidenceKind.Wmi, source, "RealTimeProtectionEnabled = False", now)], OpenWindowsSecurity));
        if (!d.BehaviorMonitoring)
            found.Add(Make(id, Severity.Medium, Certainty.Confirmed, "Behaviour monitoring is off",
                "Microsoft Defender does not watch what running programs do, so threats without a known signature are missed.",
                [new(EvidenceKind.Wmi, source, "BehaviorMonitorEnabled = False", now)], OpenWindowsSecurity));
        // TamperProtected is null when it was not reported. Only an explicit false gives a
        // finding.
        if (d.TamperProtected == false)
            found.Add(Make(id, Severity.Low, Certainty.Confirmed, "Tamper protection is off",
                "Programs can change Microsoft Defender's settings, which malware uses to switch protection off. Tamper protection is in Windows Security, Virus & threat protection settings.",
                [new(EvidenceKind.Wmi, source, "IsTamperProtected = False", now)], OpenWindowsSecurity));
        // The age must be strictly above the limit: 8 days is reported, 7 is not.
        if (d.SignatureAgeDays > MaxSignatureAgeDays)
            found.Add(Make(id, Severity.Medium, Certainty.Confirmed, $"Virus definitions are {d.SignatureAgeDays} days old",
                "Microsoft Defender recognises new threats through its definitions, which normally update daily. Update them through Windows Update or the Scan tab.",
                [new(EvidenceKind.Wmi, source, $"AntivirusSignatureAge = {d.SignatureAgeDays}", now)], "OPEN_WINDOWS_UPDATE"));
        return Result(id, name, found);
    }

    private static CheckResult Detections(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-002", name = "Threats Microsoft Defender detected";
        // A null input and a null Value both make the check not run. An empty list, or one with no
        // active detection, gives no finding.
        if (i.Detections?.Value is not { } list)
            return NotRun(id, name, i.Detections?.Error);
        // Only detections that are still active are reported. SeverityID 5 becomes Critical; every
        // lower or unknown ID becomes High, so an active threat is never reported below High.
        return Result(id, name, [.. list.Where(d => d.Active).Select(d => Make(id,
            d.SeverityId >= 5 ? Severity.Critical : Severity.High, Certainty.Confirmed, $"Active threat: {d.ThreatName}",
            "Microsoft Defender detected this threat and reports it as still present. Let Defender deal with it from Windows Security, or run a scan.",
            [new(EvidenceKind.Wmi, "Windows Security, Protection history",
                $"{d.ThreatName} ({SeverityName(d.SeverityId)}): {d.Resource ?? "no file reported"}, {d.Status}", now)],
            OpenWindowsSecurity, RunDefenderScan))]);
    }

    private static CheckResult Protections(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-003", name = "Windows protections";
        if (i.Protections?.Value is not { } p)
            return NotRun(id, name, i.Protections?.Error);
        const string policies = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        List<Finding> found = [];
        // An unreadable firewall is left unknown rather than reported as off.
        var off = p.Firewall?.Where(f => !f.Enabled).Select(f => f.Profile).ToList() ?? [];
        if (off.Count > 0)
            found.Add(Make(id, Severity.Medium, Certainty.Confirmed, "Windows Firewall is off for " + string.Join(", ", off),
                "Programs on the network can reach this PC without the firewall's check while these profiles are in use.",
                [new(EvidenceKind.Wmi, "WMI MSFT_NetFirewallProfile", string.Join(", ", off.Select(o => o + ": Enabled = False")), now)], OpenWindowsSecurity));
        // When UAC is off, its prompt setting has no effect, so the prompt is judged only when UAC
        // is not known to be off. A null EnableLUA still lets a prompt value of 0 be reported.
        if (p.UacEnabled == false)
            found.Add(Make(id, Severity.High, Certainty.Confirmed, "User Account Control is off",
                "Every program you start as an administrator gets full control of Windows without asking, and so does malware.",
                [new(EvidenceKind.Registry, policies, "EnableLUA = 0", now)]));
        else if (p.UacConsentPrompt == 0)
            found.Add(Make(id, Severity.Medium, Certainty.Confirmed, "Programs get administrator rights without asking",
                "User Account Control raises programs of an administrator without a prompt, so nothing stops a program that asks for full control.",
                [new(EvidenceKind.Registry, policies, "ConsentPromptBehaviorAdmin = 0", now)]));
        // A null SmartScreen state is unknown and gives no finding, like the other nullable
        // settings here.
        if (p.SmartScreenEnabled == false)
            found.Add(Make(id, Severity.Low, Certainty.Confirmed, "SmartScreen is off",
                "Windows does not warn before unknown downloaded programs run.",
                [new(EvidenceKind.Registry, @"HKLM\SOFTWARE\Policies\Microsoft\Windows\System, else HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer",
                    "EnableSmartScreen = 0 (policy), else SmartScreenEnabled = Off", now)], OpenWindowsSecurity));
        return Result(id, name, found);
    }

    private static CheckResult DefenderSettings(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-004", name = "Microsoft Defender settings and exclusions";
        // This check reads the same Protections input as THR-003, so one failed read leaves both
        // checks not run.
        if (i.Protections?.Value is not { } p)
            return NotRun(id, name, i.Protections?.Error);
        // The check is not run only when neither PUA protection nor the exclusions were read. With
        // either one, it runs on what was read.
        if (p.PuaProtection is null && p.Exclusions is null)
            return NotRun(id, name, p.ExclusionsNote);
        const string source = "WMI MSFT_MpPreference";
        List<Finding> found = [];
        // Only 0 counts as off. Other values and null give no finding.
        if (p.PuaProtection == 0)
            found.Add(Make(id, Severity.Low, Certainty.Confirmed, "Blocking of potentially unwanted apps is off",
                "Microsoft Defender lets adware, bundlers and similar unwanted programs install.",
                [new(EvidenceKind.Wmi, source, "PUAProtection = 0", now)], OpenWindowsSecurity));
        // All exclusions go into one finding, with one evidence line per excluded folder,
        // extension or process.
        if (p.Exclusions is { } x && x.Paths.Count + x.Extensions.Count + x.Processes.Count > 0)
            found.Add(Make(id, Severity.Low, Certainty.Confirmed, "Microsoft Defender skips excluded items",
                "Defender does not scan these. Malware adds exclusions to hide; if you or your organisation did not add them, remove them in Windows Security.",
                [.. x.Paths.Select(e => new Evidence(EvidenceKind.Wmi, source, "Folder or file excluded: " + e, now)),
                    .. x.Extensions.Select(e => new Evidence(EvidenceKind.Wmi, source, "Extension excluded: " + e, now)),
                    .. x.Processes.Select(e => new Evidence(EvidenceKind.Wmi, source, "Process excluded: " + e, now))], OpenWindowsSecurity, RunDefenderScan));
        // Exclusions that were not read leave the reason on the check rather than a clean list.
        return new(id, Area.Security, name, found.Count > 0 ? CheckOutcome.Finding : CheckOutcome.Pass, found, p.Exclusions is null ? p.ExclusionsNote : null);
    }

    private static CheckResult UnwantedPrograms(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-005", name = "Potentially unwanted programs";
        // Programs is a plain list, not a read result, so it carries no error text. The reason is
        // fixed text that points the user to the Uninstaller page.
        if (i.Programs is not { } apps)
            return NotRun(id, name, "The list of installed programs was not available; open the Uninstaller page and run the check again.");
        List<Finding> found = [];
        foreach (var app in apps)
        {
            if (PupList.Match(app.Name, app.Publisher) is not { } entry)
                continue;
            // The certainty is Likely rather than Confirmed, because a match on name or publisher
            // alone does not prove the program unwanted. Programs with no match were skipped
            // above; each match gives its own finding.
            found.Add(Make(id, Severity.Low, Certainty.Likely, $"Possibly unwanted program: {app.Name}",
                entry.Note + " It is on a list of well-known unwanted programs; a match is a lead to look into, not a verdict.",
                [new(EvidenceKind.Registry, "Programs and Features", $"{app.Name} ({app.Publisher ?? "no publisher"}) matches \"{entry.Phrase}\" ({entry.Kind})", now)],
                "OPEN_UNINSTALLER"));
        }
        return Result(id, name, found);
    }

    private static CheckResult Autostart(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-006", name = "Programs that start with Windows";
        if (i.Autostart.Value is not { } list)
            return NotRun(id, name, i.Autostart.Error);
        List<Finding> found = [];
        // Entries whose file no longer exists are skipped, since there is no file whose signature
        // or place could be weighed.
        foreach (var a in list.Where(a => a.Exists))
        {
            // Weigh returns null when nothing is worth reporting, which covers every validly
            // signed file and every file that could not be checked.
            if (Weigh(a.Signature, a.Tampered, i.Environment.RiskOf(a.Path)) is not { } w)
                continue;
            found.Add(Make(id, w.Severity, w.Certainty, $"Start-up entry \"{a.Name}\": {w.Why}",
                "A program that starts with Windows every time. " + w.Advice,
                [new(EvidenceKind.Registry, a.Where, $"{a.Name}: {a.Path} ({SignatureText(a.Signature, a.Signer)})", now)],
                "OPEN_STARTUP", RunDefenderScan));
        }
        return Result(id, name, found);
    }

    private static CheckResult Running(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-007", name = "Running programs";
        if (i.Running.Value is not { } list)
            return NotRun(id, name, i.Running.Error);
        List<Finding> found = [];
        // One finding per program file, however many copies of it run; the app itself is left out.
        foreach (var g in list.Where(p => p.Path is not null && !p.IsOwnProcess).GroupBy(p => p.Path!, StringComparer.OrdinalIgnoreCase))
        {
            // Every copy in a group has the same path, so the first copy's signature stands for
            // all of them. Their PIDs are listed together, as "PID 412, 980". Processes with no
            // known path cannot be weighed and were left out above.
            var first = g.First();
            if (Weigh(first.Signature.State, first.Signature.Tampered, i.Environment.RiskOf(g.Key)) is not { } w)
                continue;
            found.Add(Make(id, w.Severity, w.Certainty, $"Running program \"{Path.GetFileName(g.Key)}\": {w.Why}",
                "This program is running now. " + w.Advice,
                [new(EvidenceKind.File, "Running processes", $"{g.Key} (PID {string.Join(", ", g.Select(p => p.Pid))}, {SignatureText(first.Signature.State, first.Signature.Signer)})", now)],
                "OPEN_LIVE_MONITOR", RunDefenderScan));
        }
        return Result(id, name, found);
    }

    private static CheckResult Hosts(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-008", name = "Hosts file";
        if (i.Hosts?.Value is not { } text)
            return NotRun(id, name, i.Hosts?.Error);
        List<Evidence> redirects = [];
        // Splitting on '\n' here and dropping '\r' below handles both LF and CRLF files.
        var lines = text.Split('\n');
        for (var n = 0; n < lines.Length; n++)
        {
            var parts = lines[n].Split('#')[0].Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries);
            // Names sent to this PC itself or to no address are blocked, as ad blockers do; any
            // other address redirects them.
            if (parts.Length < 2 || !IPAddress.TryParse(parts[0], out var address)
                || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
                continue;
            // Line numbers are 1-based, as an editor shows them. The trimmed line is kept whole,
            // comment included.
            redirects.Add(new Evidence(EvidenceKind.File, "hosts file", $"Line {n + 1}: {lines[n].Trim()}", now));
        }
        if (redirects.Count == 0)
            return Result(id, name, []);
        // All redirects share one Hypothesis finding, since entries made on purpose look the same
        // as harmful ones.
        return Result(id, name, [Make(id, Severity.Medium, Certainty.Hypothesis, "The hosts file sends web addresses to other servers",
            "These names lead to the address in the hosts file instead of the real site. Some programs and networks do this on purpose; malware does it to fake web sites.",
            redirects, "REVIEW_HOSTS_FILE")]);
    }

    private static CheckResult Tasks(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-009", name = "Scheduled tasks";
        if (i.Tasks?.Value is not { } list)
            return NotRun(id, name, i.Tasks?.Error);
        List<Finding> found = [];
        // Disabled tasks, and tasks whose action file is missing, are skipped.
        foreach (var t in list.Where(t => t.Exists && t.Enabled))
        {
            // Weigh's verdict comes first. The hidden-task rule below applies only when Weigh
            // found nothing.
            var w = Weigh(t.Signature, t.Tampered, i.Environment.RiskOf(t.ActionPath));
            // A hidden task is kept out of Task Scheduler's default view; one that runs an
            // unsigned program deserves a look wherever the program is.
            if (w is null && t.Hidden && t.Signature == SignatureState.Unsigned)
                w = (Severity.Medium, Certainty.Hypothesis, "hidden task running an unsigned program", "Check the program, and scan it with Microsoft Defender.");
            if (w is not { } v)
                continue;
            found.Add(Make(id, v.Severity, v.Certainty, $"Scheduled task \"{t.Name}\": {v.Why}",
                "A task that Windows starts on a schedule or an event. " + v.Advice,
                [new(EvidenceKind.Registry, "Task Scheduler", $"{t.TaskPath} runs {t.ActionPath} ({SignatureText(t.Signature, t.Signer)}{(t.Hidden ? ", hidden" : "")})", now)],
                "OPEN_TASK_SCHEDULER", RunDefenderScan));
        }
        return Result(id, name, found);
    }

    private static CheckResult Services(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-010", name = "Services";
        if (i.Services?.Value is not { } list)
            return NotRun(id, name, i.Services?.Error);
        List<Finding> found = [];
        // Service registrations whose binary is missing are skipped.
        foreach (var s in list.Where(s => s.Exists))
        {
            if (Weigh(s.Signature, s.Tampered, i.Environment.RiskOf(s.BinaryPath)) is not { } w)
                continue;
            // The title falls back to the key name when the service has no display name. The
            // evidence source always uses the key name, since that is the registry key.
            found.Add(Make(id, w.Severity, w.Certainty, $"Service \"{s.DisplayName ?? s.Name}\": {w.Why}",
                "A service runs in the background, usually with full rights. " + w.Advice,
                [new(EvidenceKind.Registry, $@"HKLM\SYSTEM\CurrentControlSet\Services\{s.Name}", $"{s.BinaryPath} ({SignatureText(s.Signature, s.Signer)}, {(s.StartType == 2 ? "automatic" : "manual")} start)", now)],
                "OPEN_SERVICES", RunDefenderScan));
        }
        return Result(id, name, found);
    }

    private static CheckResult Hijacks(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-011", name = "Windows start-up hijack points";
        if (i.Hijacks?.Value is not { } h)
            return NotRun(id, name, i.Hijacks?.Error);
        const string nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        List<Finding> found = [];
        // Every hijack finding is Likely and offers a Defender scan; only the severity and wording
        // differ.
        void Add(Severity severity, string title, string explanation, string source, string summary) =>
            found.Add(Make(id, severity, Certainty.Likely, title, explanation, [new(EvidenceKind.Registry, source, summary, now)], RunDefenderScan));

        // An empty or missing value gives no finding. The machine Shell passes only when it names
        // explorer.exe with no arguments.
        if (h.ShellMachine is { Length: > 0 } shell && !IsWindowsProgram(shell, "explorer.exe", i.Environment))
            Add(Severity.High, "Windows starts another program as the desktop", "Winlogon's Shell value normally names Explorer; here it names something else, which runs at every sign-in.",
                $@"HKLM\{nt}\Winlogon", "Shell = " + shell);
        // Any non-empty per-user Shell is reported, even one naming Explorer.
        if (h.ShellUser is { Length: > 0 } userShell)
            Add(Severity.High, "Your account starts another program as the desktop", "A per-user Shell value replaces Explorer when you sign in; Windows does not set one.",
                $@"HKCU\{nt}\Winlogon", "Shell = " + userShell);
        if (h.UserinitMachine is { Length: > 0 } userinit && !userinit.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .All(part => IsWindowsProgram(part, "userinit.exe", i.Environment)))
            Add(Severity.High, "Windows runs extra programs at sign-in", "Winlogon's Userinit value normally names only userinit.exe; every program added to it runs at every sign-in.",
                $@"HKLM\{nt}\Winlogon", "Userinit = " + userinit);
        // Any non-empty per-user Userinit is reported, whatever it names.
        if (h.UserinitUser is { Length: > 0 } userUserinit)
            Add(Severity.High, "Your account runs extra programs at sign-in", "A per-user Userinit value is not set by Windows.",
                $@"HKCU\{nt}\Winlogon", "Userinit = " + userUserinit);
        // There is no allow-list here: every Debugger and MonitorProcess value is reported,
        // including those set by developer tools.
        foreach (var d in h.Debuggers)
            Add(Severity.Medium, $"Starting {d.Target} runs another program", "An Image File Execution Options Debugger value makes Windows start another program instead. Developer and system tools set this on purpose; malware uses it to block security tools or to start itself.",
                $@"HKLM\{nt}\Image File Execution Options\{d.Target}", "Debugger = " + d.Command);
        foreach (var m in h.SilentExitMonitors)
            Add(Severity.Medium, $"A program starts whenever {m.Target} exits", "A SilentProcessExit MonitorProcess value starts a program each time this one ends, a known way to stay running.",
                $@"HKLM\{nt}\SilentProcessExit\{m.Target}", "MonitorProcess = " + m.Command);
        // AppInit_DLLs counts only when loading is enabled. A list that Windows ignores gives no
        // finding.
        if (h.AppInitEnabled && h.AppInitDlls is { Length: > 0 } dlls)
            Add(Severity.High, "DLLs are loaded into every program (AppInit_DLLs)", "Windows loads these DLLs into every program that shows a window. Current software has no need for it; malware uses it to hook every program.",
                $@"HKLM\{nt}\Windows", "AppInit_DLLs = " + dlls);
        return Result(id, name, found);
    }

    private static CheckResult Network(ThreatInputs i, DateTimeOffset now)
    {
        const string id = "THR-012", name = "Proxy and browser policies";
        if (i.Network?.Value is not { } n)
            return NotRun(id, name, i.Network?.Error);
        // On a domain PC these settings are usually the organisation's own.
        var severity = n.DomainJoined ? Severity.Low : Severity.Medium;
        // This sentence is appended to each explanation below. It is empty when the PC is not in a
        // domain.
        var domain = n.DomainJoined ? " This PC belongs to a domain, where the organisation often sets this on purpose." : "";
        const string inet = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        List<Finding> found = [];
        // The proxy server and the proxy script share one finding. Its evidence summaries must
        // keep their "ProxyEnable" and "AutoConfigURL" prefixes, because that is what the fixes
        // act on.
        List<Evidence> proxy = [];
        if (n.ProxyEnabled)
            proxy.Add(new(EvidenceKind.Registry, inet, $"ProxyEnable = 1, ProxyServer = {n.ProxyServer}", now));
        // A blank or whitespace-only script URL counts as none.
        if (!string.IsNullOrWhiteSpace(n.AutoConfigUrl))
            proxy.Add(new(EvidenceKind.Registry, inet, $"AutoConfigURL = {n.AutoConfigUrl}", now));
        if (proxy.Count > 0)
            found.Add(Make(id, severity, Certainty.Hypothesis, "Your web traffic goes through a proxy",
                "Web pages you open pass through this proxy or proxy script, which can read and change them. If you did not set it up, turn it off." + domain,
                proxy, "OPEN_PROXY_SETTINGS"));
        if (n.ForcedExtensions.Count > 0)
            found.Add(Make(id, severity, Certainty.Hypothesis, "Browser policy installs extensions you cannot remove",
                "A policy forces these browser extensions in; adware installs itself this way." + domain,
                [.. n.ForcedExtensions.Select(e => new Evidence(EvidenceKind.Registry, $"{e.Browser} policy ExtensionInstallForcelist",
                    string.IsNullOrEmpty(e.UpdateUrl) ? e.Id : $"{e.Id} ({e.UpdateUrl})", now))]));
        if (n.Overrides.Count > 0)
            found.Add(Make(id, severity, Certainty.Hypothesis, "Browser policy sets the search engine or home page",
                "A policy fixes these browser settings so they cannot be changed back; search hijackers do this." + domain,
                [.. n.Overrides.Select(o => new Evidence(EvidenceKind.Registry, $"{o.Browser} policy", $"{o.Setting} = {o.Value}", now))]));
        return Result(id, name, found);
    }

    /// <summary>
    /// How much a program's signature and place say: a broken signature always counts; an unsigned
    /// program counts by where it sits, and not at all outside the user's folders.
    /// </summary>
    private static (Severity Severity, Certainty Certainty, string Why, string Advice)? Weigh(SignatureState state, bool tampered, LocationRisk where)
    {
        const string scan = "Scan the file with Microsoft Defender.";
        // The tampered flag is tested before the state, so a file changed after signing gets this
        // wording rather than the general invalid one.
        if (tampered)
            return (Severity.High, Certainty.Likely, "program was changed after it was signed", "A signed file that no longer matches its signature has been modified. " + scan);
        if (state == SignatureState.Invalid)
            return (Severity.High, Certainty.Likely, "program's signature is not valid", "Its digital signature is broken, expired or untrusted. " + scan);
        // Valid, unavailable and unchecked states give nothing, so a file that could not be read
        // is never reported as unsigned.
        if (state != SignatureState.Unsigned)
            return null;
        // An unsigned program outside these folders gives nothing.
        return where switch
        {
            LocationRisk.Temp => (Severity.High, Certainty.Hypothesis, "unsigned program in a temporary folder", "Installed programs do not run from there; malware often does. " + scan),
            LocationRisk.Downloads => (Severity.High, Certainty.Hypothesis, "unsigned program in the Downloads folder", "Installed programs do not run from there; malware often does. " + scan),
            LocationRisk.PublicFolder => (Severity.High, Certainty.Hypothesis, "unsigned program in the Public folder", "Every account can write there, so malware hides there. " + scan),
            LocationRisk.RecycleBin => (Severity.High, Certainty.Hypothesis, "unsigned program in the Recycle Bin", "Nothing should run from the Recycle Bin. " + scan),
            LocationRisk.UserData => (Severity.Medium, Certainty.Hypothesis, "unsigned program in your user folder", "Some programs install there, and so does malware, since it needs no administrator rights. If you do not know it, " + scan.ToLowerInvariant()),
            _ => null,
        };
    }

    /// <summary>
    /// A valid signature without a signer name falls back to "a trusted publisher". Every other
    /// state, Unavailable included, reads as not checked.
    /// </summary>
    private static string SignatureText(SignatureState state, string? signer) => state switch
    {
        SignatureState.Valid => "signed by " + (signer is { Length: > 0 } ? signer : "a trusted publisher"),
        SignatureState.Unsigned => "unsigned",
        SignatureState.Invalid => "invalid signature",
        _ => "signature not checked",
    };

    /// <summary>The bare name, or the copy in the Windows or System32 folder.</summary>
    private static bool IsWindowsProgram(string value, string file, ThreatEnvironment env)
    {
        // Quotes and surrounding spaces are stripped, so "\"C:\Windows\explorer.exe\"" matches.
        // Arguments are not stripped, so "explorer.exe /x" does not match.
        var v = value.Trim().Trim('"');
        var windows = env.WindowsDir.TrimEnd('\\') + "\\";
        return v.Equals(file, StringComparison.OrdinalIgnoreCase)
            || v.Equals(windows + file, StringComparison.OrdinalIgnoreCase)
            || v.Equals(windows + "System32\\" + file, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every finding here is in the Security area, and its actions keep the order given.
    /// </summary>
    private static Finding Make(string id, Severity severity, Certainty certainty, string title, string explanation,
        IReadOnlyList<Evidence> evidence, params string[] actions)
        => new(id, Area.Security, severity, certainty, title, explanation, evidence, actions);

    private static CheckResult Result(string id, string name, IReadOnlyList<Finding> found)
        => CheckResult.FromFindings(id, Area.Security, name, found);

    /// <summary>
    /// A null reason is replaced, so a check that did not run always says why.
    /// </summary>
    private static CheckResult NotRun(string id, string name, string? reason)
        => CheckResult.NotRun(id, Area.Security, name, reason ?? "This was not read.");
}
