/*
 * Evaluates an already collected SapEvidence snapshot against a fixed sequence of checks and
 * returns SAP and SQL Server findings. The checks cover MSI and ARP registrations, services,
 * folders, RefCount and instance registry records, installer ACLs, ports, ODBC, pending restarts,
 * setup results and user databases. Each check appends zero or more findings through one local
 * helper, and the list is sorted once at the end. NotRun reports which checks did not run, with
 * some lines chosen from the same evidence. Headline condenses the sorted findings into one
 * sentence by counting severities.
 */
using System.Text.RegularExpressions;

namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Turns collected SAP and SQL evidence into findings, with no Windows calls inside, so
/// the rules can be tested on a machine that is not running SQL Server.
/// </summary>
public static partial class SapRules
{
    /// <summary>
    /// Case-sensitive, so names such as "SQL Server 2019" or any containing "OLE DB" belong to the
    /// SQL family used for the age comparison.
    /// </summary>
    [GeneratedRegex(@"SQL Server 20\d\d|OLE DB")]   private static partial Regex SqlFamily();
    /// <summary>
    /// Narrower than SqlFamily because OLE DB packages are excluded, so only engine-style "SQL
    /// Server 20dd" names count for the RefCount checks.
    /// </summary>
    [GeneratedRegex(@"SQL Server 20\d\d")]          private static partial Regex SqlServerProduct();
    /// <summary>
    /// Case-insensitive substring match, so any process or service name containing "sap", "b1",
    /// "tomcat" or "java", such as "javaw", is treated as SAP-owned.
    /// </summary>
    [GeneratedRegex(@"SAP|B1|tomcat|java", RegexOptions.IgnoreCase)]      private static partial Regex SapProcess();

    /// <summary>
    /// Runs every check in a fixed order and never stops early. One MSI entry can therefore yield
    /// several findings, for example both H03 and H02.
    /// </summary>
    public static IReadOnlyList<SapFinding> Evaluate(SapEvidence e)
    {
        var f = new List<SapFinding>();
        // Local helper that captures the list f, so every check appends to the same collection
        // that is sorted on return.
        void add(string check, string? rule, SapSeverity sev, string area, string msg, string? advice) =>
            f.Add(new SapFinding(check, rule, sev, area, msg, advice));

        // H04: SQL-related MSI packages that are older than the newest install in the family.
        var sqlMsi = e.Msi.Where(m => SqlFamily().IsMatch(m.Name)).ToList();
        // Install dates are compared as strings, so this is date order only for fixed-width values
        // such as "20240301" after "20230115". It is null when no SQL package has a date.
        var newest = sqlMsi.Select(m => m.Installed).Where(d => !string.IsNullOrEmpty(d)).OrderDescending().FirstOrDefault();
        // Equal dates are not older because the comparison is strictly less than. If newest is
        // null, no package has a non-empty date, so this list is empty and the null-forgiven
        // newest is never compared.
        var older = sqlMsi.Where(m => !string.IsNullOrEmpty(m.Installed)
                                      && string.CompareOrdinal(m.Installed, newest!) < 0).ToList();
        if (older.Count > 0)
        {
            // The count covers all older packages, but only the first six are named in the
            // message.
            add("H04", null, SapSeverity.Medium, "MSI",
                $"{older.Count} SQL-related MSI(s) are older than the newest install ({newest}): " +
                string.Join("; ", older.Take(6).Select(m => $"{m.Name} [{m.Installed}]")) +
                ". Harmless if they belong to a working install; otherwise leftovers of a folder-delete uninstall.",
                "Compare with what is actually running. Uninstall an older package only through its own product code, then verify by rescan.");
        }

        // Adds one finding per package without a cached .msi, independent of the H04 age check.
        foreach (var m in e.Msi.Where(m => !m.CachedMsiPresent))
        {
            add("H03", "R2", SapSeverity.High, "MSI", $"{m.Name} {m.ProductCode}: the cached .msi is missing from C:\\Windows\\Installer, so a normal uninstall is impossible.",
                "Use Microsoft's Program Install and Uninstall troubleshooter; never delete the registration by hand.");
        }
        // Adds one finding per registered package whose install location is flagged missing.
        foreach (var m in e.Msi.Where(m => m.InstallLocationMissing))
        {
            add("H02", "R15", SapSeverity.Medium, "MSI", $"{m.Name} {m.ProductCode}: registered, but its install folder is gone (orphan).",
                "Uninstall every sibling package by product code, then reinstall if the product is still needed.");
        }
        // Adds one finding per ARP entry whose uninstaller is flagged missing.
        foreach (var a in e.Arp.Where(a => a.UninstallerMissing))
        {
            add("H05", "R16", SapSeverity.High, "ARP", $"{a.Name}: the uninstaller program is missing, so the entry is a ghost.",
                "Remove the entry only after both the files and the MSI registration are confirmed gone.");
        }
        // Adds one finding per service whose binary is flagged missing.
        foreach (var s in e.Services.Where(s => s.BinaryMissing))
        {
            add("H06", null, SapSeverity.High, "SERVICE", $"{s.Name}: the service is registered but its program is missing.",
                "Remove with the reviewed script (sc.exe delete) after you have checked the name. Removal here is VM-verify pending.");
        }
        // Folder sweep: renamed .old/.bak leftovers and instance folders with no service.
        var serviceNames = e.Services.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each folder record carries its child names as one semicolon-separated string.
        foreach (var fo in e.Folders)
        {
            // A null SubFolders string is treated as empty. "MSSQL15.MSSQLSERVER; Data.old ;"
            // yields "MSSQL15.MSSQLSERVER" and "Data.old".
            var subs = (fo.SubFolders ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Matches ".old_" or ".bak_" anywhere, or ".old" at the end. "Data.bak" without an
            // underscore is not flagged, and the match is case-sensitive.
            foreach (var renamed in subs.Where(x => Regex.IsMatch(x, @"\.(old|bak)_|\.old$")))
                add("H07", null, SapSeverity.Low, "FOLDER", $"{fo.Path}\\{renamed}: a renamed leftover folder from an earlier cleanup.", "Delete it once everything works. Never delete a folder that holds user databases.");
            // MSSQL<n>.<instance> folders whose service (MSSQLSERVER or MSSQL$<name>) is missing: candidate leftovers
            foreach (var inst in subs.Where(x => Regex.IsMatch(x, @"^MSSQL\d+\.")))
            {
                // Splits at the first dot only, which the regex guarantees exists. "MSSQL15.SAPB1"
                // gives the suffix "SAPB1".
                var suffix = inst.Split('.', 2)[1];
                // The default instance maps to MSSQLSERVER and a named one to "MSSQL$" plus its
                // name, so "SAPB1" expects "MSSQL$SAPB1".
                var expected = suffix == "MSSQLSERVER" ? "MSSQLSERVER" : $"MSSQL${suffix}";
                // An empty service list suppresses this finding instead of flagging every instance
                // folder.
                if (!serviceNames.Contains(expected) && e.Services.Count > 0)
                    add("H07", null, SapSeverity.Medium, "FOLDER", $"Instance folder {inst} exists but there is no service {expected}.",
                        "An instance whose service is gone may hold databases: check before deleting.");
            }
        }
        // H08: RefCount keys present while no SQL Server 20xx package is installed means the dependency records are stale
        var anyEngine = e.Msi.Any(m => SqlServerProduct().IsMatch(m.Name));
        // With RefCount keys but no engine package, the finding is High. With an engine package,
        // the else branch adds a Medium finding only if some engine package lacks its cached .msi.
        if (e.RefCountKeys.Count > 0 && !anyEngine)
        {
            add("H08", "R2", SapSeverity.High, "SQLREG", $"RefCount keys exist ({string.Join(", ", e.RefCountKeys.Take(8))}) but no SQL Server 20xx package is registered: stale dependency records.",
                "They make uninstalls report success without removing anything. Remove the RefCount keys (export first), retry, and verify by registration.");
        }
        else if (e.RefCountKeys.Count > 0)
        {
            // SQL engine packages are registered here; if their cached MSIs are gone, uninstall cannot work
            if (e.Msi.Any(m => SqlServerProduct().IsMatch(m.Name) && !m.CachedMsiPresent))
                add("H08", "R2", SapSeverity.Medium, "SQLREG", "RefCount keys are present together with SQL packages that have no cached .msi.",
                    "Resolve the missing cached packages first.");
        }
        // H08: registered instance names with no matching service
        foreach (var inst in e.InstanceNamesSql.Concat(e.InstanceNamesOlap))
        {
            // Entries are read as "name=value". An entry without '=' yields the whole string as
            // the name.
            var parts = inst.Split('=', StringSplitOptions.None);
            var name = parts[0];
            // Skipped before the service lookup so that an empty name is never reported.
            if (name.Length == 0) continue;                                     // empty InstanceName is the normal untouched state
            // A name passes if it matches a service directly or as "MSSQL$" plus the name. The
            // presence of MSSQLServerOLAPService suppresses the finding for every name, SQL ones
            // included.
            if (e.Services.Count > 0 && !serviceNames.Contains(name) && !serviceNames.Contains("MSSQL$" + name)
                && !serviceNames.Contains("MSSQLServerOLAPService"))
                add("H08", "R1", SapSeverity.Medium, "SQLREG", $"Instance name '{name}' is registered but no matching service exists.",
                    "An orphan instance record: setup may try to repair a package whose files are gone.");
        }
        // Adds a single Medium finding whenever the evidence flag is set.
        if (e.UpgradeIncomplete)
            add("H08", null, SapSeverity.Medium, "SQLREG", "UpgradeIncompleteState has non-zero values: setup believes an upgrade or uninstall did not finish.",
                "Finish or roll back that setup before starting another.");

        // H09: ACLs. Unreadable component keys make Windows Installer fail even for an elevated user.
        var unreadable = e.AclUnreadableTop + e.AclUnreadableSub;
        // Severity is High when the combined count exceeds five. 4 top-level plus 2 sub-keys gives
        // High, while 3 plus 2 gives Medium.
        if (e.AclScanned && unreadable > 0)
            add("H09", "R3", unreadable > 5 ? SapSeverity.High : SapSeverity.Medium, "ACL",
                $"{e.AclUnreadableTop} component keys and {e.AclUnreadableSub} sub-keys are unreadable (of {e.AclComponentKeys}). Installs and uninstalls will fail with Error 1402 or system error 5.",
                "Repair the permissions on those keys (nothing is deleted), retry, and rescan. Stop if a damaged key is shared by 3 or more products (R13).");
        // Independent of the unreadable count, so an elevated scan adds this Info note even when
        // every key was readable.
        if (e.AclScanned && e.Elevated)
            add("H09", "R14", SapSeverity.Info, "ACL",
                "The scan ran elevated: an administrator token can read keys that Windows Installer cannot.",
                "Scan again without elevation to see the keys the way the installer sees them.");

        // H11: SAP and SQL ports held by processes that are not SAP's.
        foreach (var p in e.Ports)
        {
            // The port counts as SAP-owned if either the process name or the service name matches.
            // A null name on one side is simply not tested.
            var owner = (p.Process != null && SapProcess().IsMatch(p.Process)) || (p.Service != null && SapProcess().IsMatch(p.Service));
            // Port 443 is tested first. Only 40000 through 40099 inclusive are tested otherwise,
            // and all other ports produce nothing.
            if (p.Port == 443 && !owner)
                add("H11", "R6", SapSeverity.Medium, "PORT", $"Port 443 is held by '{p.Process}' ({p.Service ?? "no service"}). The SAP B1 Web Client defaults to 443.",
                    "Free the port or choose another in the wizard.");
            else if (p.Port is >= 40000 and <= 40099 && !owner)
                add("H11", "R18", SapSeverity.Medium, "PORT", $"Port {p.Port} is held by '{p.Process}', not a SAP service.",
                    "Show the owner and pick another SAP port.");
        }

        // H12: the ODBC Driver 18 version, and dangling ODBC list entries
        var odbc18 = e.Dlls.FirstOrDefault(d => d.Dll.Equals("msodbcsql18.dll", StringComparison.OrdinalIgnoreCase))?.Version;
        // odbc18 is null when the DLL was not found or had no version. Only an ordinal prefix
        // match on the version string raises the finding.
        if (odbc18 is not null && odbc18.StartsWith("2018.0187", StringComparison.Ordinal))
            add("H12", "R8", SapSeverity.Medium, "ODBC", "ODBC Driver 18 is version " + odbc18 + ". SAP B1 FP2602 sends MultipleActiveResultSets=True, which 18.7.x rejects.",
                "Use ODBC Driver 18.4.x for SAP B1 FP2602.");
        // Adds one finding per ghost name listed in the evidence.
        foreach (var g in e.OdbcGhosts)
            add("H12", "R16", SapSeverity.Medium, "ODBC", $"'{g}' is listed in ODBC Drivers but its driver key is missing (half-deleted).",
                "Remove the list entry only after confirming the driver is gone.");

        // A CBS or Windows Update pending restart takes precedence, and the Low rename finding
        // appears only when neither is set.
        if (e.PendingCbs || e.PendingWu)
            add("H14", null, SapSeverity.Medium, "REBOOT", "Windows reports a restart is pending.", "Restart before installing or uninstalling.");
        else if (e.PendingRename)
            add("H14", null, SapSeverity.Low, "REBOOT", "PendingFileRenameOperations is set (common; a restart clears it and removes files that were locked).", "Restart when convenient.");

        // H15: the last SQL setup
        var failed = e.SetupFeatures.Where(x => string.Equals(x.Status, "Failed", StringComparison.OrdinalIgnoreCase)).ToList();
        // Failed features take precedence. Otherwise a non-null SetupResult other than "Passed",
        // compared case-insensitively, adds a Medium finding, and a null result adds nothing.
        if (failed.Count > 0)
            add("H15", "R1", SapSeverity.High, "SETUP", "The last SQL setup has failed features: " +
                string.Join("; ", failed.Select(x => $"{x.Feature} [{x.ErrorCode}] {x.Reason}")),
                "Read Summary.txt and Detail.txt; the usual cause is orphaned MSI registrations, not WMI.");
        else if (e.SetupResult is { } r && !r.Equals("Passed", StringComparison.OrdinalIgnoreCase))
            add("H15", null, SapSeverity.Medium, "SETUP", $"The last SQL setup finished with: {r}.", "Read Summary.txt.");
        // Checked separately from the failed-feature branch, so both H15 High findings can appear
        // together.
        if (e.SetupOrphanSignature)
            add("H15", "R1", SapSeverity.High, "SETUP", "Setup log shows the classic orphan signature (missing .mof or 0x84BB0001).",
                "Uninstall the orphan MSIs (RefCount first), re-run setup, and do not touch WMI.");

        // Informational only, and it never raises the Headline count.
        if (e.LiveDbs.Count > 0)
            add("H21", null, SapSeverity.Info, "DATA", $"{e.LiveDbs.Count} live user database(s) on the default instance. Back up before uninstalling SQL Server.",
                "Take and verify a backup first (the hand-off script lists what to check).");
        // Like the live database note, this counts files without checking their size or type here.
        if (e.UserDbFiles.Count > 0)
            add("H21", null, SapSeverity.Info, "DATA", $"{e.UserDbFiles.Count} user database or backup file(s) under Program Files\\Microsoft SQL Server. Protect them before deleting folders.",
                "Never delete a folder that holds .mdf, .ndf, .ldf or .bak files.");

        // Sorts by descending SapSeverity value, then by check code in ordinal order. LINQ
        // ordering is stable, so findings with the same severity and code keep the order in which
        // the checks added them.
        return f.OrderByDescending(x => x.Severity).ThenBy(x => x.Check, StringComparer.Ordinal).ToList();
    }

    /// <summary>What the app refused to do, shown on its own line so a clean table of findings cannot be read as a clean SQL Server.</summary>
    public static IReadOnlyList<string> NotRun(SapEvidence e) => new[]
    {
        "H13 TLS trust and H31 SQL readiness: need a test connection to SQL Server, which this app never opens (no passwords handled).",
        "H21-H29, H33-H38, H40 database checks (backups, log health, CHECKDB freshness, large tables, file layout, UDFs): need a SQL login. The hand-off script below covers the read-only ones for your DBA.",
        (e.Wmi != null && e.Wmi.StartsWith("not checked", StringComparison.OrdinalIgnoreCase)) || e.Wmi == null ? "H17 WMI repository: needs administrator rights, and a non-admin result is misleading." : "H17 WMI repository: " + e.Wmi,
        e.AclScanned ? "H10 shared-key risk: the number of products that share a damaged key is not counted yet." : "H09 installer ACL scan: not run (it walks about 75,000 registry keys and takes 1-3 minutes).",
        "H16 MSI log classifier, H18 shell-history risk, H20 SAP installer log scan, H39 crash dumps: not built yet.",
    };

    /// <summary>A headline that is honest about what was checked.</summary>
    public static string Headline(IReadOnlyList<SapFinding> f)
    {
        // High findings alone decide the headline, and their count is reported even when Medium
        // findings also exist.
        var high = f.Count(x => x.Severity == SapSeverity.High);
        if (high > 0) return $"{high} blocker(s) to fix before an uninstall or reinstall will work.";
        // Findings that are only Low or Info still produce the "No blockers found" sentence.
        var med = f.Count(x => x.Severity == SapSeverity.Medium);
        return med > 0 ? $"No blockers, {med} item(s) worth checking." : "No blockers found in the checks that ran (see the checks that did not run).";
    }
}
