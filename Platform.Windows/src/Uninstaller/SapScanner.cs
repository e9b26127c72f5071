/*
 * Gathers a read-only snapshot of SAP Business One and SQL Server traces on this machine and
 * returns it as one SapEvidence. ScanAsync runs the stages in order on a worker task, reporting
 * each stage through progress. The stages are installer products, uninstall entries, services,
 * Program Files folders, SQL Server registry records, an optional installer-key permission count,
 * listening ports, the last SQL setup log, driver files, ODBC drivers, restart markers and a WMI
 * repository check. The Family pattern decides which products, entries and services belong to the
 * scan, and the Open helper turns denied or failing registry opens into null, so unreadable keys
 * read as absent. Most registry reads use the 64-bit view, and several repeat in the 32-bit view
 * to cover WOW6432Node.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Platform.Core.Software.Uninstaller;

namespace Platform.Windows.Uninstaller;

/// <summary>
/// The read-only SAP Business One / SQL Server inventory behind <see cref="SapRules"/>: Windows
/// Installer products and uninstall entries of that family, their services and folders, SQL Server's
/// own registry records, installer-key permissions (on request), listeners on the ports SAP uses,
/// driver versions, the last SQL setup log and the restart markers. It never connects to a
/// database, so <see cref="SapEvidence.LiveDbs"/> stays empty; no rule reads
/// <see cref="SapEvidence.ExcludedPortRanges"/>, so it is not collected.
/// </summary>
public static partial class SapScanner
{
    /// <summary>
    /// Relative to HKLM; UninstallPath is opened in both registry views, and the 32-bit view
    /// redirects it under WOW6432Node.
    /// </summary>
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UserDataPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
    private const string SqlPath = @"SOFTWARE\Microsoft\Microsoft SQL Server";
    private const string OdbcPath = @"SOFTWARE\ODBC\ODBCINST.INI";

    /// <summary>Product, entry and service names of the family the scan looks at.</summary>
    [GeneratedRegex(@"\bSAP\b|Business One|\bB1|SQL Server|\bMSSQL|\bSQL|ODBC Driver|OLE DB Driver|Native Client|\bOLAP|ReportServer|MsDts", RegexOptions.IgnoreCase)]
    private static partial Regex Family();

    /// <summary>System databases and their logs, which every instance has.</summary>
    [GeneratedRegex(@"^(master|mastlog|model|modellog|model_msdbdata|model_msdblog|model_replicatedmaster|model_replicatedmasterlog|msdbdata|msdblog|tempdb|templog|temp\d+|mssqlsystemresource)\.", RegexOptions.IgnoreCase)]
    private static partial Regex SystemDatabase();

    /// <summary>
    /// Looked up by file name in both the system and the 32-bit system folder, and reported with
    /// its file version.
    /// </summary>
    private static readonly string[] DriverDlls = ["msodbcsql18.dll"];

    /// <summary>
    /// Only the WMI repository check depends on elevated; every other stage runs regardless and
    /// simply sees fewer keys when access is denied.
    /// </summary>
    public static Task<SapEvidence> ScanAsync(bool includeAcl, IProgress<string>? progress, CancellationToken ct) => Task.Run(() =>
    {
        bool elevated;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        progress?.Report("Reading Windows Installer products…");
        var msi = MsiProducts(ct);
        var arp = UninstallEntries();

        progress?.Report("Reading services…");
        // Keeps every service, not only the family, because the port stage below looks up the
        // owning service of any listening process by PID.
        var allServices = new List<(string Name, string Display, string State, string StartMode, string Account, string Path, int Pid)>();
        Wmi.Each(@"root\cimv2", "SELECT Name, DisplayName, State, StartMode, StartName, PathName, ProcessId FROM Win32_Service", o =>
            allServices.Add((Wmi.Str(o, "Name") ?? "", Wmi.Str(o, "DisplayName") ?? "", Wmi.Str(o, "State") ?? "",
                Wmi.Str(o, "StartMode") ?? "", Wmi.Str(o, "StartName") ?? "", Wmi.Str(o, "PathName") ?? "", (int)Wmi.U64(o, "ProcessId"))),
            new List<string>());
        // A service is flagged when its command names a full path that does not exist on disk.
        var services = allServices.Where(s => Family().IsMatch(s.Name) || Family().IsMatch(s.Display))
            .Select(s => new SapService(s.Name, s.Display, s.State, s.StartMode, s.Account, Missing(s.Path) is not null, s.Path))
            .ToList();
        ct.ThrowIfCancellationRequested();

        progress?.Report("Measuring SQL Server and SAP folders…");
        var folders = new List<SapFolder>();
        var databases = new List<SapDbFile>();
        // Distinct avoids measuring the same folder twice when both special folders resolve to one
        // path; an empty path means the folder is not available.
        foreach (var programFiles in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                     .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var name in new[] { "Microsoft SQL Server", "SAP" })
            {
                var root = Path.Combine(programFiles, name);
                if (Directory.Exists(root))
                {
                    // Database files are collected only under the SQL Server root; the SAP folder
                    // is measured without them.
                    folders.Add(Folder(root, name == "SAP" ? null : databases, ct));
                }
            }
        }

        progress?.Report("Reading SQL Server registry records…");
        var refCounts = new List<string>();
        var upgradeIncomplete = false;
        // Each view gets its own label, so a RefCount key found through the 32-bit view is
        // reported under HKLM\SOFTWARE\WOW6432Node\.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            WalkSql(hklm, SqlPath, 5, view == RegistryView.Registry32 ? @"HKLM\SOFTWARE\WOW6432Node\" : @"HKLM\SOFTWARE\",
                refCounts, ref upgradeIncomplete, ct);
        }
        var instancesSql = InstanceNames("SQL");
        var instancesOlap = InstanceNames("OLAP");

        var (aclKeys, aclTop, aclSub) = (0, 0, 0);
        // Optional because the walk visits tens of thousands of keys and takes minutes.
        if (includeAcl)
        {
            progress?.Report("Checking the permissions of the installer's registry keys (1-3 minutes)…");
            (aclKeys, aclTop, aclSub) = InstallerAcl(ct);
        }

        progress?.Report("Reading port listeners…");
        var ports = new List<SapPort>();
        // The same port and PID pair reported more than once is recorded once.
        foreach (var (port, pid) in TcpListeners.Read().Distinct())
        {
            // Keeps port 443 and the range 40000 to 40099 inclusive; every other listener is
            // skipped.
            if (port is not (443 or (>= 40000 and <= 40099)))
            {
                continue;
            }
            string process;
            try
            {
                using var p = Process.GetProcessById(pid);
                process = p.ProcessName;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // GetProcessById throws when the process cannot be found or has exited; PID 4
                // still gets the name "System" then.
                process = pid == 4 ? "System" : "";
            }
            // PID 0 is excluded so that stopped services, which report process ID 0, are never
            // matched; the name is null when no service owns the PID.
            var service = allServices.Where(s => s.Pid == pid && pid != 0).Select(s => s.Name).FirstOrDefault();
            ports.Add(new SapPort(port, pid, process, service!));
        }

        progress?.Report("Reading drivers and the last SQL setup…");
        var (setupResult, features, orphan) = LastSetup(ct);
        var dlls = new List<SapDll>();
        foreach (var folder in new[] { Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.System }
                     .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var dll in DriverDlls)
            {
                var path = Path.Combine(folder, dll);
                if (File.Exists(path))
                {
                    dlls.Add(new SapDll(dll, FileVersionInfo.GetVersionInfo(path).FileVersion ?? ""));
                }
            }
        }
        var (odbcDrivers, odbcGhosts) = Odbc();

        // The three restart markers below come from the 64-bit view of HKLM.
        using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        bool Exists(string sub) { using var k = lm.OpenSubKey(sub); return k is not null; }
        bool pendingRename;
        using (var sessionManager = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
        {
            // Counts as pending only when the value is a multi-string with at least one entry.
            pendingRename = sessionManager?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
        }

        var wmi = "not checked: the WMI repository check needs administrator rights";
        if (elevated)
        {
            progress?.Report("Verifying the WMI repository…");
            // Only the tool's standard output is kept, trimmed, or the text Run returns when the
            // tool could not start.
            wmi = Run(Path.Combine(Environment.SystemDirectory, "wbem", "winmgmt.exe"), ["/verifyrepository"], ct).Trim();
        }

        return new SapEvidence(
            Computer: Environment.MachineName,
            Elevated: elevated,
            Msi: msi,
            Arp: arp,
            Services: services,
            Folders: folders,
            RefCountKeys: refCounts,
            InstanceNamesSql: instancesSql,
            InstanceNamesOlap: instancesOlap,
            UpgradeIncomplete: upgradeIncomplete,
            AclScanned: includeAcl,
            AclComponentKeys: aclKeys,
            AclUnreadableTop: aclTop,
            AclUnreadableSub: aclSub,
            Ports: ports,
            ExcludedPortRanges: [],
            UserDbFiles: databases,
            LiveDbs: [],
            SetupResult: setupResult!,
            SetupFeatures: features,
            SetupOrphanSignature: orphan,
            Dlls: dlls,
            OdbcDrivers: odbcDrivers,
            OdbcGhosts: odbcGhosts,
            PendingCbs: Exists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"),
            PendingWu: Exists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"),
            PendingRename: pendingRename,
            Wmi: wmi);
    }, ct);

    /// <summary>
    /// Installed Windows Installer products of the family, from each user's (and the machine's)
    /// <c>UserData\…\Products\…\InstallProperties</c>. A product is hidden when no visible uninstall
    /// entry carries its code.
    /// </summary>
    private static List<SapMsi> MsiProducts(CancellationToken ct)
    {
        var products = new List<SapMsi>();
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var userData = Open(hklm, UserDataPath);
        // One subkey per account SID under UserData, including the machine's own.
        foreach (var sid in userData?.GetSubKeyNames() ?? [])
        {
            using var list = Open(userData!, sid + @"\Products");
            foreach (var packed in list?.GetSubKeyNames() ?? [])
            {
                ct.ThrowIfCancellationRequested();
                using var properties = Open(list!, packed + @"\InstallProperties");
                // Entries without a string DisplayName, or outside the family, are skipped.
                if (properties?.GetValue("DisplayName") is not string name || !Family().IsMatch(name))
                {
                    continue;
                }
                var code = ProductCode(packed);
                var package = properties.GetValue("LocalPackage") as string;
                var location = properties.GetValue("InstallLocation") as string;
                // The last two flags record whether the cached installer package still exists and
                // whether a recorded install folder is gone; an empty location is never flagged.
                products.Add(new SapMsi(name, properties.GetValue("DisplayVersion") as string ?? "",
                    properties.GetValue("InstallDate") as string ?? "", code,
                    !VisibleEntry(hklm, code),
                    !string.IsNullOrEmpty(package) && File.Exists(package),
                    !string.IsNullOrWhiteSpace(location) && !Directory.Exists(location)));
            }
        }
        return products;
    }

    private static bool VisibleEntry(RegistryKey hklm, string code)
    {
        // Both paths are opened through the 64-bit view, so the second reaches the 32-bit
        // uninstall keys explicitly.
        foreach (var path in new[] { UninstallPath, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            using var entry = hklm.OpenSubKey(path + "\\" + code);
            // An entry counts as visible unless its SystemComponent value is the DWORD 1.
            if (entry is not null && entry.GetValue("SystemComponent") is not 1)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The installer stores codes "packed": each GUID group reversed, the last two groups
    /// byte by byte.</summary>
    private static string ProductCode(string packed)
    {
        // A name that is not 32 characters is returned unchanged, without braces or upper-casing.
        if (packed.Length != 32)
        {
            return packed;
        }
        // Characters 16 to 31 swapped in pairs: "badcfehgjilknmpo" from "abcdefghijklmnop", split
        // below into "badc" and "fehgjilknmpo".
        var swapped = string.Concat(Enumerable.Range(8, 8).Select(i => $"{packed[2 * i + 1]}{packed[2 * i]}"));
        string Reverse(int start, int length) => new(packed.Substring(start, length).Reverse().ToArray());
        // For example, a packed value starting "01234567" gives a first group of "76543210"; the
        // whole GUID is then upper-cased and wrapped in braces.
        return $"{{{Reverse(0, 8)}-{Reverse(8, 4)}-{Reverse(12, 4)}-{swapped[..4]}-{swapped[4..]}}}".ToUpperInvariant();
    }

    private static List<SapArp> UninstallEntries()
    {
        var entries = new List<SapArp>();
        // Both views are read, so an entry present in both appears twice, once per view.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = hklm.OpenSubKey(UninstallPath);
            foreach (var key in uninstall?.GetSubKeyNames() ?? [])
            {
                using var entry = Open(uninstall!, key);
                if (entry?.GetValue("DisplayName") is not string name || !Family().IsMatch(name))
                {
                    continue;
                }
                var windowsInstaller = entry.GetValue("WindowsInstaller") is 1;
                // The broken-uninstall flag is checked only for entries not installed by Windows
                // Installer.
                entries.Add(new SapArp(name, key, entry.GetValue("SystemComponent") is 1, windowsInstaller,
                    !windowsInstaller && Missing(entry.GetValue("UninstallString") as string) is not null));
            }
        }
        return entries;
    }

    /// <summary>
    /// Files, size and first-level subfolders of one root; database and backup files outside the
    /// system databases are collected on the way when <paramref name="databases"/> is given.
    /// </summary>
    private static SapFolder Folder(string root, List<SapDbFile>? databases, CancellationToken ct)
    {
        long bytes = 0;
        var files = 0;
        // An explicit stack instead of recursion, so deep trees cannot exhaust the call stack.
        var pending = new Stack<string>([root]);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                foreach (var entry in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos())
                {
                    // Junctions and symbolic links are skipped, so no tree is counted twice or
                    // followed in a loop.
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                    if (entry is not FileInfo file) { pending.Push(entry.FullName); continue; }
                    bytes += file.Length;
                    files++;
                    // Only .mdf, .ndf, .ldf and .bak files are collected, minus names the
                    // SystemDatabase pattern matches, such as tempdb.mdf.
                    if (databases is not null && file.Extension.ToLowerInvariant() is ".mdf" or ".ndf" or ".ldf" or ".bak"
                        && !SystemDatabase().IsMatch(file.Name))
                    {
                        // Size in MiB, e.g. 3,145,728 bytes gives 3.0.
                        databases.Add(new SapDbFile(file.FullName, file.Length / 1048576.0));
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
        }
        string subFolders;
        try { subFolders = string.Join(";", new DirectoryInfo(root).EnumerateDirectories().Select(d => d.Name)); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { subFolders = ""; }
        // Total size in MiB rounded to one decimal, e.g. 1,572,864 bytes gives 1.5.
        return new SapFolder(root, files, Math.Round(bytes / 1048576.0, 1), subFolders);
    }

    /// <summary>
    /// Walks SQL Server's registry tree for <c>RefCount</c> keys or values (dependency records
    /// setup keeps for shared components) and <c>UpgradeIncompleteState</c> keys with a non-zero
    /// value.
    /// </summary>
    private static void WalkSql(RegistryKey parent, string path, int depth, string label, List<string> refCounts,
        ref bool upgradeIncomplete, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Each level reopens its key from the hive root with the full path, so only one key per
        // level is open at a time.
        using var key = Open(parent, path);
        if (key is null)
        {
            return;
        }
        var name = path[(path.LastIndexOf('\\') + 1)..];
        if (name.Equals("RefCount", StringComparison.OrdinalIgnoreCase)
            || key.GetValueNames().Any(v => v.Equals("RefCount", StringComparison.OrdinalIgnoreCase)))
        {
            // Strips the leading "SOFTWARE\" and prefixes the view's label, so the result is a
            // readable full path.
            refCounts.Add(label + path["SOFTWARE\\".Length..]);
        }
        if (name.Equals("UpgradeIncompleteState", StringComparison.OrdinalIgnoreCase)
            && key.GetValueNames().Any(v => key.GetValue(v) is int i && i != 0))
        {
            upgradeIncomplete = true;
        }
        // Started at 5, the walk reaches the SQL Server key and five levels beneath it.
        if (depth == 0)
        {
            return;
        }
        foreach (var sub in key.GetSubKeyNames())
        {
            WalkSql(parent, path + "\\" + sub, depth - 1, label, refCounts, ref upgradeIncomplete, ct);
        }
    }

    /// <summary>The "name=instance id" pairs under <c>Instance Names\SQL</c> or <c>\OLAP</c>.</summary>
    private static List<string> InstanceNames(string kind)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = Open(hklm, SqlPath + @"\Instance Names\" + kind);
        // Read from the 64-bit view only; an absent or unreadable key gives an empty list.
        return key?.GetValueNames().Select(n => $"{n}={key.GetValue(n)}").ToList() ?? [];
    }

    /// <summary>
    /// Counts the installer's component and product keys for the machine and how many of them, or
    /// of their subkeys, this account cannot open. About 75,000 keys on a typical PC.
    /// </summary>
    private static (int Keys, int Top, int Sub) InstallerAcl(CancellationToken ct)
    {
        int keys = 0, top = 0, sub = 0;
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (var list in new[] { "Components", "Products" })
        {
            // S-1-5-18 is the machine's own installer data; per-user lists are not counted here.
            using var parent = hklm.OpenSubKey($@"{UserDataPath}\S-1-5-18\{list}");
            foreach (var name in parent?.GetSubKeyNames() ?? [])
            {
                ct.ThrowIfCancellationRequested();
                // Counted before opening, so keys includes the top-level keys that could not be
                // opened.
                keys++;
                try
                {
                    using var key = parent!.OpenSubKey(name);
                    if (key is null) continue;
                    var pending = new Stack<RegistryKey>();
                    // Each subkey that opens is pushed while still open and disposed after its own
                    // children are listed, so the walk covers the whole subtree.
                    foreach (var child in key.GetSubKeyNames()) Push(key, child);
                    while (pending.TryPop(out var next))
                    {
                        using (next)
                        {
                            foreach (var child in next.GetSubKeyNames()) Push(next, child);
                        }
                    }

                    void Push(RegistryKey from, string child)
                    {
                        try
                        {
                            if (from.OpenSubKey(child) is { } opened) pending.Push(opened);
                        }
                        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { sub++; }
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { top++; }
            }
        }
        return (keys, top, sub);
    }

    /// <summary>
    /// The newest <c>Setup Bootstrap\Log\Summary.txt</c> of any SQL Server version: its final result,
    /// the features it lists and whether that session's logs carry the orphan signature (a missing
    /// .mof file or error 0x84BB0001).
    /// </summary>
    private static (string? Result, List<SapSetupFeature> Features, bool Orphan) LastSetup(CancellationToken ct)
    {
        try
        {
            return ReadSetupLogs(ct);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // A log still held open by a running setup reads as "no setup found".
            return (null, [], false);
        }
    }

    private static (string? Result, List<SapSetupFeature> Features, bool Orphan) ReadSetupLogs(CancellationToken ct)
    {
        // One Summary.txt per version folder under each Program Files\Microsoft SQL Server, newest
        // first by last write time.
        var summaries = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => Path.Combine(p, "Microsoft SQL Server")).Where(Directory.Exists)
            .SelectMany(p => Directory.EnumerateDirectories(p))
            .Select(version => Path.Combine(version, "Setup Bootstrap", "Log", "Summary.txt"))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToList();
        if (summaries.Count == 0)
        {
            return (null, [], false);
        }

        string? result = null;
        var features = new List<SapSetupFeature>();
        string? feature = null, status = null, reason = null, code = null;
        void Flush()
        {
            if (feature is not null) features.Add(new SapSetupFeature(feature, status ?? "", reason ?? "", code ?? ""));
            (feature, status, reason, code) = (null, null, null, null);
        }
        // Lines are read as "key: value"; lines without a colon are ignored, and keys are trimmed
        // so indented lines still match.
        foreach (var line in File.ReadLines(summaries[0]))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var value = line[(colon + 1)..].Trim();
            switch (line[..colon].Trim())
            {
                // Only the first "Final result" line counts.
                case "Final result" when result is null: result = value; break;
                // Each "Feature" line closes the previous block, e.g. "Feature: X" then "Status:
                // Failed" yields a feature X with status "Failed".
                case "Feature": Flush(); feature = value; break;
                case "Status" when feature is not null: status = value; break;
                case "Reason for failure" when feature is not null: reason = value; break;
                case "Component error code" when feature is not null: code = value; break;
            }
        }
        // Closes the last feature's block, which no later "Feature" line would flush.
        Flush();

        // The session folder beside Summary.txt that was written last holds Detail.txt.
        var logs = Path.GetDirectoryName(summaries[0])!;
        var session = Directory.EnumerateDirectories(logs).OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
        // Searches the summary and the latest session's Detail.txt; Any stops reading at the first
        // matching line.
        var orphan = new[] { summaries[0] }.Concat(session is null ? Enumerable.Empty<string>() : Directory.EnumerateFiles(session, "Detail.txt"))
            .SelectMany(File.ReadLines)
            .Any(line =>
            {
                // Checked per line because detail logs can be long.
                ct.ThrowIfCancellationRequested();
                return line.Contains("0x84BB0001", StringComparison.OrdinalIgnoreCase)
                    || (line.Contains(".mof", StringComparison.OrdinalIgnoreCase)
                        && (line.Contains("not found", StringComparison.OrdinalIgnoreCase)
                            || line.Contains("cannot find", StringComparison.OrdinalIgnoreCase)
                            || line.Contains("missing", StringComparison.OrdinalIgnoreCase)));
            });
        return (result, features, orphan);
    }

    /// <summary>
    /// The drivers listed under <c>ODBC Drivers</c> in both registry views, and the listed ones whose
    /// own driver key is gone.
    /// </summary>
    private static (List<string> Drivers, List<string> Ghosts) Odbc()
    {
        var drivers = new List<string>();
        var ghosts = new List<string>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var list = Open(hklm, OdbcPath + @"\ODBC Drivers");
            foreach (var name in list?.GetValueNames() ?? [])
            {
                // A name already seen in the 64-bit view is skipped in the 32-bit one, so its
                // ghost status is judged only in the first view that lists it.
                if (drivers.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                drivers.Add(name);
                using var driver = Open(hklm, OdbcPath + "\\" + name);
                if (driver is null) ghosts.Add(name);
            }
        }
        return (drivers, ghosts);
    }

    /// <summary>The command's program when it is a full path that does not exist; else null.</summary>
    private static string? Missing(string? command) =>
        Footprints.CommandTarget(command) is { } target && Path.IsPathFullyQualified(target) && !File.Exists(target)
            ? target
            : null;

    /// <summary>
    /// Denied or failing opens return null, so callers treat an unreadable key like a missing one.
    /// </summary>
    private static RegistryKey? Open(RegistryKey parent, string path)
    {
        try
        {
            return parent.OpenSubKey(path);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>Runs a system tool hidden and returns what it printed (or why it could not run).</summary>
    private static string Run(string program, string[] arguments, CancellationToken ct)
    {
        var start = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        // ArgumentList quotes each argument separately.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start);
            if (process is null) return "";
            // Output is read to the end before waiting, so the tool cannot block on a full output
            // pipe while this side waits for it to exit.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Cancellation is noticed only after the tool has finished.
            ct.ThrowIfCancellationRequested();
            return output;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Returned as ordinary text, so a failed start appears where the tool's output would
            // have been.
            return Path.GetFileName(program) + " could not run: " + ex.Message;
        }
    }
}
