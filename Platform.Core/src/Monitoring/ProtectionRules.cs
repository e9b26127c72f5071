namespace Platform.Core.Monitoring;

/// <summary>
/// Why a process may or may not be ended. Inputs are already-collected facts,
/// so this class performs no I/O and is exhaustively testable.
/// </summary>
public sealed class ProtectionRules
{
    /// <summary>
    /// Bumped whenever the protection surface grows.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Always ends in a single backslash, so the prefix test cannot match a sibling folder such as
    /// a longer name starting with the same letters.
    /// </summary>
    private readonly string _systemDir;
    private readonly string _windowsDir;

    /// <summary>
    /// Matched against the process name as reported, without an ".exe" suffix; comparison ignores
    /// case, so "LsaIso" and "lsaiso" are the same entry.
    /// </summary>
    public static readonly IReadOnlySet<string> WindowsCore = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Secure System", "Memory Compression",
        "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso", "svchost",
        "dwm", "fontdrvhost", "sihost", "ctfmon", "conhost", "spoolsv", "audiodg",
        "LsaIso", "MsMpEng", "NisSrv", "SecurityHealthService", "SecurityHealthSystray",
        "SgrmBroker", "TrustedInstaller", "TiWorker", "wuauclt", "MoUsoCoreWorker",
        // Desktop shell / UI surfaces: not user applications even though they show windows.
        "StartMenuExperienceHost", "ShellExperienceHost", "SearchHost", "SearchIndexer",
        "RuntimeBroker", "dllhost", "WmiPrvSE", "taskhostw", "explorer"
    };
    // Shell processes that Windows restarts by itself if they stop.
    public static readonly IReadOnlySet<string> RestartOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "SearchHost", "StartMenuExperienceHost", "ShellExperienceHost"
    };

    /// <summary>
    /// Every set here is checked by name only, so any program that takes one of these names is
    /// protected by that rule alone.
    /// </summary>
    public static readonly IReadOnlySet<string> Accessibility = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Narrator", "Magnify", "osk", "TabTip", "nvda", "jfw", "ZoomText", "dragon",
        "atbroker", "utilman", "VoiceAccess"
    };

    public static readonly IReadOnlySet<string> RemoteSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "tailscaled", "tailscale-ipn", "UltraViewer_Desktop", "UltraViewer_Service",
        "AnyDesk", "TeamViewer", "TeamViewer_Service", "rustdesk", "Vukalink",
        "mstsc", "rdpclip", "msrdc", "RemoteDesktopManager",
        "scgui", "scvpn", "openvpn", "openvpn-gui"
    };
    /// <summary>
    /// Protected - database or other critical
    /// </summary>
    public static readonly IReadOnlySet<string> Database = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "sqlservr", "sqlagent", "SQLAGENT", "msmdsrv", "postgres", "mysqld",
        "tomcat10", "tomcat9", "hdbsql"
    };

    /// <summary>
    /// Compared against the process path after trimming spaces and quotes only; a path that differs
    /// in any other way, such as a short name or a different drive form, will not match.
    /// </summary>
    private readonly HashSet<string> _securityProductPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names here are stored exactly as given, with no trimming.
    /// </summary>
    private readonly HashSet<string> _userAdded = new(StringComparer.OrdinalIgnoreCase);

    public ProtectionRules(string windowsDir, IEnumerable<string>? securityProductPaths = null, IEnumerable<string>? userAdded = null)
    {
        // Trailing separators are stripped before one is added back, so "C:\Windows" and
        // "C:\Windows\" give the same prefix.
        _windowsDir = windowsDir.TrimEnd('\\') + "\\";
        _systemDir = Path.Combine(windowsDir, "System32").TrimEnd('\\') + "\\";
        foreach (var p in securityProductPaths ?? Array.Empty<string>())
            _securityProductPaths.Add(Normalize(p));
        foreach (var n in userAdded ?? Array.Empty<string>())
            _userAdded.Add(n);
    }

    /// <summary>
    /// Takes effect on the next Evaluate call; adding the same name twice is harmless because the
    /// set ignores duplicates and case.
    /// </summary>
    public void AddUserProtected(string name) => _userAdded.Add(name);

    private static string Normalize(string p) => p.Trim().Trim('"');

    public bool IsInWindowsFolder(string? path)
        => path is not null && path.StartsWith(_windowsDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The order of the checks is the priority order: the first rule that matches decides, so
    /// moving a check changes which category and message the user sees.
    /// </summary>
    public ProtectionDecision Evaluate(ProcessIdentity p)
    {
        if (p.IsOwnProcess)
            return new(false, ProtectionCategory.Self, "This is the platform itself.");

        // PIDs 0 and 4 are blocked before any name check, so they are covered even when their
        // names are reported differently.
        if (p.Pid is 0 or 4)
            return new(false, ProtectionCategory.WindowsCore, "Windows kernel process.");

        // Name rules outrank everything, including an empty path. Most of these processes are
        // protected BY Windows, which is exactly why this tool could not see their paths - so a
        // null path here means "hidden from us".
        if (WindowsCore.Contains(p.Name))
        {
            if (p.Path is null)
                return new(false, ProtectionCategory.WindowsCore,
                    "Windows system process (its location is hidden from standard users).");

            // Unsigned or unverifiable files are accepted inside the Windows folder, because many
            // system binaries carry catalog signatures that a per-file check reports as unsigned.
            var systemOwned = IsInWindowsFolder(p.Path) &&
                              (p.Signature.IsMicrosoft || p.Signature.State is SignatureState.Unsigned or SignatureState.Unavailable);

            if (systemOwned)
            {
                // Checked only after the location test, so a shell name running from elsewhere
                // falls through to the suspicious branch instead.
                if (RestartOnly.Contains(p.Name))
                    return new(false, ProtectionCategory.WindowsCore,
                        "Part of the Windows shell. It restarts by itself if it stops; use Restart in Task Manager only if it is stuck.");
                return new(false, ProtectionCategory.WindowsCore,
                    "Windows system process. Ending it can crash Windows or sign you out.");
            }

            // A known Windows name, but not where Windows keeps that program. This is how malware
            // hides, so it is blocked outright with the reason shown.
            return new(false, ProtectionCategory.Suspicious,
                $"Uses the name of a Windows process but runs from {p.Path} with signature {p.Signature.State}. " +
                "This needs investigation with your antivirus; ending it here is blocked because the evidence should be preserved.");
        }

        // Registered security products are protected by their exact path.
        if (p.Path is not null && _securityProductPaths.Contains(p.Path))
            return new(false, ProtectionCategory.Security, "Registered security product. Turn protection off only from that product, if at all.");

        // Everything from here on is refused when a name or path matches, whatever the process
        // rights or session are.
        if (Accessibility.Contains(p.Name))
            return new(false, ProtectionCategory.Accessibility, "Accessibility tool. Someone may depend on it to use this PC.");

        if (RemoteSession.Contains(p.Name))
            return new(false, ProtectionCategory.RemoteSession,
                "Remote-access or VPN tool. Ending it may cut the connection you or a technician is using.");

        if (Database.Contains(p.Name))
            return new(false, ProtectionCategory.Database,
                "Database or application server. Stop it from its own console so open work is saved (milestone 4 adds a guided stop).");

        if (_userAdded.Contains(p.Name))
            return new(false, ProtectionCategory.UserAdded, "You added this to your protection list.");

        // Tested after all name rules, so a protected name reports its own reason and not a rights
        // problem.
        if (p.AccessDenied)
            return new(false, ProtectionCategory.NoAccess, "Runs with higher rights or for another user. This version only ends your own processes.");

        // Session 0 is where Windows services run, so anything there is left to the services view.
        if (p.SessionId == 0)
            return new(false, ProtectionCategory.NoAccess,
                "Background service process. Services are managed from the Services tab (milestone 4).");

        return ProtectionDecision.Allowed;
    }
}
