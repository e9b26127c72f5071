/*
 * Turns collected inventory readings (system profile, event statistics, device problems, security
 * and update status) into a list of check results, each keyed by an id such as STO-001 or HW-002.
 * Evaluate calls each rule in a fixed order. Every rule takes a Collected wrapper. When the
 * wrapper's Value is null, the check is reported Failed with the collector's Error, or "unknown".
 * A reading that exists but cannot answer the question yields NotRun or NotApplicable. Otherwise
 * findings are built and handed to CheckResult.FromFindings, or Pass is returned directly. The
 * rules share no state: `now` stamps most evidence, while stability evidence uses the events' own
 * CollectedAt.
 */
using Platform.Core.Inventory;

namespace Platform.Core.Diagnostics;

/// <summary>
/// Evaluation rules that turn collected evidence into an overall assessment. The only evidence the rules
/// may relay is exactly what the collectors returned.
/// </summary>
public static class HealthRules
{
    // Thresholds. Stated once here so the wording of every finding stays consistent.
    public const double SystemFreeMediumFraction = 0.10;
    /// <summary>
    /// Checked before the medium fraction, so a system volume below 5% free is High even though it
    /// is also below 10%.
    /// </summary>
    public const double SystemFreeHighFraction = 0.05;
    /// <summary>
    /// The UL suffix makes the whole product a ulong: 15 × 1024³ = 16,106,127,360 bytes, which
    /// would not fit in an int.
    /// </summary>
    public const ulong SystemFreeMediumBytes = 15UL * 1024 * 1024 * 1024;
    /// <summary>
    /// Applies only to non-system fixed volumes in STO-002, and only ever produces Low severity.
    /// </summary>
    public const double DataFreeLowFraction = 0.05;
    /// <summary>
    /// A used fraction at or above this value produces a finding; exactly 0.90 is not a pass.
    /// </summary>
    public const double MemoryPressureFraction = 0.90;
    /// <summary>
    /// Uptime of exactly 30 days or more produces a finding, because the pass test is a strict
    /// less-than.
    /// </summary>
    public static readonly TimeSpan UptimeLow = TimeSpan.FromDays(30);
    /// <summary>
    /// Three or more Kernel-Power events in 14 days give High severity, while one or two give Low.
    /// </summary>
    public const int UnexpectedShutdownsHigh = 3;
    /// <summary>
    /// The per-application minimum: an application with 4 crashes in 7 days produces no finding,
    /// and one with 5 does.
    /// </summary>
    public const int AppCrashesMedium = 5;
    /// <summary>
    /// Compared with the total service termination count, not a per-service count.
    /// </summary>
    public const int ServiceCrashesMedium = 3;
    /// <summary>
    /// The minimum total disk error count before HW-002 reports anything; at 1, a single logged
    /// error is enough.
    /// </summary>
    public const int DiskErrorsHigh = 1;
    /// <summary>
    /// Compared with a strict greater-than on fractional days, so an update exactly 45.0 days old
    /// still passes.
    /// </summary>
    public const int UpdateAgeDaysMedium = 45;

    /// <summary>
    /// Errors from one device closer together than this read as a single burst the moment a drive was
    /// disconnected — a USB stick or an external drive pulled out while in use. A fault seen this way is
    /// worth a look but is not treated as evidence of drive failure.
    /// </summary>
    public static readonly TimeSpan DiskErrorBurstWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Always returns 15 results in the same order: StorageChecks and StabilityChecks each yield a
    /// fixed number (2 and 5) on every path, and every other rule returns exactly one.
    /// </summary>
    public static IReadOnlyList<CheckResult> Evaluate(
        Collected<SystemProfile> system,
        Collected<EventStats> events,
        Collected<IReadOnlyList<DeviceProblem>> devices,
        Collected<SecurityStatus> security,
        Collected<UpdateStatus> updates,
        DateTimeOffset now)
    {
        // AddRange enumerates the lazy iterator methods here, so their checks run at this point,
        // in list order.
        var results = new List<CheckResult>();
        results.AddRange(StorageChecks(system, now));
        results.Add(DriveHealth(system, now));
        results.Add(MemoryPressure(system, now));
        results.Add(Uptime(system, now));
        // Takes no `now`: its evidence is stamped with the time the event statistics were
        // collected.
        results.AddRange(StabilityChecks(events));
        results.Add(Devices(devices, now));
        results.Add(Antivirus(security, now));
        results.Add(Firewall(security, now));
        results.Add(PendingReboot(updates, now));
        results.Add(UpdateRecency(updates, now));
        return results;
    }

    /// <summary>
    /// Shorthand so each finding's evidence line stays short; it only forwards its arguments to the
    /// Evidence constructor.
    /// </summary>
    private static Evidence Ev(EvidenceKind k, string source, string summary, DateTimeOffset at) =>
        new(k, source, summary, at);

    /// <summary>
    /// An iterator that yields exactly two results, STO-001 then STO-002, on every path, including
    /// the failure path.
    /// </summary>
    public static IEnumerable<CheckResult> StorageChecks(Collected<SystemProfile> system, DateTimeOffset now)
    {
        // Both storage checks depend on the same volume list, so both are failed with the same
        // collector error.
        if (system.Value is null)
        {
            yield return CheckResult.Failed("STO-001", Area.Storage, "Free space on the system drive", system.Error ?? "unknown");
            yield return CheckResult.Failed("STO-002", Area.Storage, "Free space on other fixed drives", system.Error ?? "unknown");
            yield break;
        }

        // If several volumes are flagged IsSystem, only the first one in list order is evaluated.
        var sys = system.Value.Volumes.FirstOrDefault(v => v.IsSystem);
        if (sys is null)
        {
            // A missing system volume is NotRun, not a pass, because the reading needed to judge
            // free space is absent.
            yield return CheckResult.NotRun("STO-001", Area.Storage, "Free space on the system drive", "System volume not found in the volume list.");
        }
        else
        {
            // SystemVolumeFindings returns an empty list when there is enough space, and
            // FromFindings turns that into the check's result.
            yield return CheckResult.FromFindings("STO-001", Area.Storage, "Free space on the system drive",
                SystemVolumeFindings(sys, now));
        }

        // STO-002 only covers other fixed disks / data volumes — the system volume is STO-001's predicate.
        var others = system.Value.Volumes
            .Where(v => !v.IsSystem && v.DriveType == "Fixed" && v.TotalBytes > 0).ToList();
        // Volumes reporting a total size of zero have already been filtered out above, so they
        // never reach the fraction test.
        if (others.Count == 0)
        {
            yield return CheckResult.NotApplicable("STO-002", Area.Storage, "Free space on other fixed drives", "No other fixed drives.");
            // Needed so the iterator stops after yielding NotApplicable and does not fall through
            // to a second STO-002 result.
            yield break;
        }

        // One Low finding per drive below 5% free. For example, 40 GB free on a 1 TB drive (0.04)
        // is reported, while 60 GB free (0.06) is not.
        var findings = others
            .Where(v => v.FreeFraction < DataFreeLowFraction)
            .Select(v => Finding.Create("STO-002", Area.Storage, Severity.Low, Certainty.Confirmed,
                $"Drive {v.RootPath} is almost full",
                $"{Format.Percent(v.FreeFraction)} free. This limits what can be stored there. It does not indicate a hardware fault.",
                Ev(EvidenceKind.Wmi, "Win32_LogicalDisk", $"{v.RootPath} free {Format.Bytes(v.FreeBytes)} of {Format.Bytes(v.TotalBytes)}", now),
                new[] { FixActionIds.OpenDiskIntelligence }))
            .ToList();
        // The findings list may be empty, and it is still passed through FromFindings as a single
        // STO-002 result.
        yield return CheckResult.FromFindings("STO-002", Area.Storage, "Free space on other fixed drives", findings);
    }

    /// <summary>The findings for the system drive — empty when there is enough free space. Windows
    /// genuinely needs free space (cumulative updates, the page file, temporary files), and on a small
    /// system volume very little can already be the normal state. The result carries the evidence, so the
    /// report still states the free space and its percentage rather than saying only "near full".</summary>
    public static IReadOnlyList<Finding> SystemVolumeFindings(VolumeInfo v, DateTimeOffset now)
    {
        // Either low fraction or low absolute bytes gives Medium, but High comes only from the
        // fraction. For example, a 120 GiB volume with 13 GiB free is at 0.108, above 10%, yet
        // under 15 GiB, so it is Medium. A 256 GiB volume with 10 GiB free is at 0.039, so it is
        // High.
        var severity = v.FreeFraction < SystemFreeHighFraction ? (Severity?)Severity.High
            : v.FreeFraction < SystemFreeMediumFraction || v.FreeBytes < SystemFreeMediumBytes ? Severity.Medium
            : null;
        // An empty array, not null, signals "enough space", so callers can pass the result
        // straight to FromFindings.
        if (severity is null) return Array.Empty<Finding>();

        // At most one finding per system volume; the severity alone carries how serious the
        // shortage is.
        return new[]
        {
            Finding.Create("STO-001", Area.Storage, severity.Value, Certainty.Confirmed,
                "Low free space on the system drive",
                $"{Format.Bytes(v.FreeBytes)} free ({Format.Percent(v.FreeFraction)}). Windows needs free space for updates, the page file and temporary files; "
                + "very low space can cause update failures and slowdowns. Low space is not a sign that the drive is failing.",
                Ev(EvidenceKind.Wmi, "Win32_LogicalDisk", $"{v.RootPath} free {Format.Bytes(v.FreeBytes)} of {Format.Bytes(v.TotalBytes)}", now),
                new[] { FixActionIds.OpenDiskIntelligence }),
        };
    }

    /// <summary>
    /// Reports one finding per physical disk whose reported health is anything other than
    /// "Healthy".
    /// </summary>
    public static CheckResult DriveHealth(Collected<SystemProfile> system, DateTimeOffset now)
    {
        if (system.Value is null)
            return CheckResult.Failed("HW-001", Area.Hardware, "Drive health status reported by the drives", system.Error ?? "unknown");

        // An empty list means the Storage Management API returned nothing — a probe that could not run,
        // not a healthy machine. Reporting "passed" here would turn a missing reading into a false claim.
        if (system.Value.PhysicalDisks.Count == 0)
            return CheckResult.NotRun("HW-001", Area.Hardware, "Drive health status reported by the drives",
                "The Storage Management API returned no physical disks.");

        // Findings accumulate across all disks, so several unhealthy drives become several
        // findings under one HW-001 result.
        var findings = new List<Finding>();
        foreach (var d in system.Value.PhysicalDisks)
        {
            // The comparison ignores case. Any other value, including "Warning", an empty string
            // or null, counts as a problem.
            if (!string.Equals(d.HealthStatus, "Healthy", StringComparison.OrdinalIgnoreCase))
            {
                // Only an explicit "Unhealthy" is Critical. Every other non-healthy status is
                // High.
                var sev = string.Equals(d.HealthStatus, "Unhealthy", StringComparison.OrdinalIgnoreCase)
                    ? Severity.Critical : Severity.High;
                // The evidence joins every OperationalStatus value so the report shows the drive's
                // own wording next to its health status.
                findings.Add(Finding.Create("HW-001", Area.Hardware, sev, Certainty.Confirmed,
                    $"{d.FriendlyName} reports health status \"{d.HealthStatus}\"",
                    "The drive or its driver reports a problem. Back up important data now, then investigate the drive.",
                    Ev(EvidenceKind.Wmi, "MSFT_PhysicalDisk", $"{d.FriendlyName}: HealthStatus={d.HealthStatus}; OperationalStatus={string.Join(", ", d.OperationalStatus)}", now),
                    new[] { FixActionIds.BackupData, FixActionIds.OpenDiskIntelligence }));
            }
        }
        // Disks that report healthy add nothing, so a machine with only healthy disks passes an
        // empty list to FromFindings.
        return CheckResult.FromFindings("HW-001", Area.Hardware, "Drive health status reported by the drives", findings);
    }

    /// <summary>
    /// Judges one memory sample taken at scan time against MemoryPressureFraction.
    /// </summary>
    public static CheckResult MemoryPressure(Collected<SystemProfile> system, DateTimeOffset now)
    {
        if (system.Value is null)
            return CheckResult.Failed("PERF-001", Area.Performance, "Memory in use at scan time", system.Error ?? "unknown");
        var s = system.Value;
        // A zero total is treated as "not reported" rather than being judged, so the used fraction
        // is never examined in that case.
        if (s.TotalMemoryBytes == 0) return CheckResult.NotRun("PERF-001", Area.Performance, "Memory in use at scan time", "Total memory not reported.");
        // Below 90% returns Pass at once; at 90% or more, one Low finding is built.
        if (s.MemoryUsedFraction < MemoryPressureFraction) return CheckResult.Pass("PERF-001", Area.Performance, "Memory in use at scan time");

        // Marked as a Hypothesis and given no fix actions, because a single sample cannot show
        // whether the pressure is sustained.
        var finding = Finding.Create("PERF-001", Area.Performance, Severity.Low, Certainty.Hypothesis,
            "High memory use at the moment of the scan",
            $"{Format.Percent(s.MemoryUsedFraction)} of memory was in use. This is a single sample, so it may be temporary; a sustained baseline (Performance module) is needed before drawing conclusions.",
            Ev(EvidenceKind.Metric, "Win32_OperatingSystem", $"Available {Format.Bytes(s.AvailableMemoryBytes)} of {Format.Bytes(s.TotalMemoryBytes)}", now));
        return CheckResult.FromFindings("PERF-001", Area.Performance, "Memory in use at scan time", new[] { finding });
    }

    /// <summary>
    /// Uses the uptime already held in the system profile, not `now`, to decide the outcome.
    /// </summary>
    public static CheckResult Uptime(Collected<SystemProfile> system, DateTimeOffset now)
    {
        if (system.Value is null)
            return CheckResult.Failed("INT-003", Area.Integrity, "Time since last restart", system.Error ?? "unknown");
        // For example, 29.9 days passes, while 30 days or more produces the Low finding.
        if (system.Value.Uptime < UptimeLow) return CheckResult.Pass("INT-003", Area.Integrity, "Time since last restart");

        // The cast to int truncates, so an uptime of 45.9 days is reported as 45 days.
        var finding = Finding.Create("INT-003", Area.Integrity, Severity.Low, Certainty.Confirmed,
            "Not restarted for a long time",
            $"Up for {(int)system.Value.Uptime.TotalDays} days. Some updates and driver changes only finish after a restart.",
            Ev(EvidenceKind.Wmi, "Win32_OperatingSystem.LastBootUpTime", $"Uptime {(int)system.Value.Uptime.TotalDays} days", now),
            new[] { FixActionIds.Restart });
        return CheckResult.FromFindings("INT-003", Area.Integrity, "Time since last restart", new[] { finding });
    }

    /// <summary>
    /// Yields five results in a fixed order: STAB-001 to STAB-004, then HW-002.
    /// </summary>
    public static IEnumerable<CheckResult> StabilityChecks(Collected<EventStats> events)
    {
        if (events.Value is null)
        {
            // Without statistics, all five ids are failed. Ids starting with "HW" go under
            // Hardware, and the id also serves as the title.
            foreach (var id in new[] { "STAB-001", "STAB-002", "STAB-003", "STAB-004", "HW-002" })
                yield return CheckResult.Failed(id, id.StartsWith("HW") ? Area.Hardware : Area.Stability, id, events.Error ?? "unknown");
            yield break;
        }
        var e = events.Value;
        // Every stability finding below uses this collection time as its evidence timestamp.
        var at = e.CollectedAt;

        // Three or more is High with a ReviewEvents action, one or two is Low with no action, and
        // zero or below gives no finding. For example, a count of 2 matches the second arm.
        yield return CheckResult.FromFindings("STAB-001", Area.Stability, "Unexpected shutdowns (14 days)", e.UnexpectedShutdowns14d switch
        {
            >= UnexpectedShutdownsHigh => new[] {
                Finding.Create("STAB-001", Area.Stability, Severity.High, Certainty.Confirmed,
                    $"{e.UnexpectedShutdowns14d} unexpected shutdowns in 14 days",
                    "Windows restarted without shutting down cleanly. Common causes are power loss, holding the power button, overheating, a failing power supply or a system crash. The event itself does not say which.",
                    Ev(EvidenceKind.EventLog, "System / Kernel-Power 41", $"{e.UnexpectedShutdowns14d} events", at),
                    new[] { FixActionIds.ReviewEvents }) },
            >= 1 => new[] {
                Finding.Create("STAB-001", Area.Stability, Severity.Low, Certainty.Confirmed,
                    $"{e.UnexpectedShutdowns14d} unexpected shutdown(s) in 14 days",
                    "One-off events are often a power cut or a forced power-off.",
                    Ev(EvidenceKind.EventLog, "System / Kernel-Power 41", $"{e.UnexpectedShutdowns14d} events", at)) },
            _ => Array.Empty<Finding>(),
        });

        // Zero or below gives no finding, exactly one crash is Medium, and two or more is High.
        yield return CheckResult.FromFindings("STAB-002", Area.Stability, "System crashes (blue screens, 14 days)", e.BugChecks14d switch
        {
            <= 0 => Array.Empty<Finding>(),
            _ => new[] { Finding.Create("STAB-002", Area.Stability, e.BugChecks14d >= 2 ? Severity.High : Severity.Medium,
                Certainty.Confirmed, $"{e.BugChecks14d} system crash(es) in 14 days",
                "Windows stopped with a bug check. Drivers, faulty memory or hardware are typical causes; crash dump analysis is needed to say which.",
                Ev(EvidenceKind.EventLog, "System / BugCheck 1001", $"{e.BugChecks14d} events", at),
                new[] { FixActionIds.ReviewEvents }) },
        });

        // Keeps only applications at or above the threshold and sorts them by count, highest
        // first. For example, counts of 7, 5 and 4 give two findings, with the 7 listed first.
        var appCrash = e.AppCrashes7d.Where(c => c.Count >= AppCrashesMedium).OrderByDescending(c => c.Count).ToList();
        yield return CheckResult.FromFindings("STAB-003", Area.Stability, "Repeated application crashes (7 days)",
            appCrash.Select(c => Finding.Create("STAB-003", Area.Stability, Severity.Medium, Certainty.Confirmed,
                $"{c.Application} crashed {c.Count} times in 7 days",
                "Repeated crashes of one program usually point to that program, an add-in, or a damaged install. Updating or repairing it is the first step.",
                Ev(EvidenceKind.EventLog, "Application / Application Error 1000", $"{c.Application}: {c.Count} crashes, last {c.Last:yyyy-MM-dd HH:mm}", at),
                new[] { FixActionIds.OpenSoftwareManager })).ToList());

        // One combined finding for the total, with no per-service breakdown; the text points to
        // the event log for the service names.
        yield return CheckResult.FromFindings("STAB-004", Area.Stability, "Service crashes (7 days)",
            e.ServiceCrashes7d >= ServiceCrashesMedium
                ? new[] { Finding.Create("STAB-004", Area.Stability, Severity.Medium, Certainty.Confirmed,
                    $"{e.ServiceCrashes7d} unexpected service terminations in 7 days",
                    "Background services stopped unexpectedly. The event log names each service.",
                    Ev(EvidenceKind.EventLog, "System / Service Control Manager 7031, 7034", $"{e.ServiceCrashes7d} events", at),
                    new[] { FixActionIds.ReviewEvents }) }
                : Array.Empty<Finding>());

        // ToList runs the lazy DiskErrorFindings iterator once and passes every finding it yields
        // to FromFindings.
        yield return CheckResult.FromFindings("HW-002", Area.Hardware, "Disk and file system errors (14 days)",
            DiskErrorFindings(e).ToList());
    }

    /// <summary>
    /// Disk and file system errors are grouped per device. A burst of them confined to a few minutes on a
    /// day is what a removable drive produces the moment it is unplugged, and is reported as that — a
    /// genuine answer, not a shrug — while the same faults recurring over time are reported as a drive
    /// worth checking. Both are kept separate by device so an error from a USB stick is never attributed
    /// to the system drive.
    /// </summary>
    private static IEnumerable<Finding> DiskErrorFindings(EventStats e)
    {
        // With the threshold at 1, this exits only when there are no disk errors, and HW-002 then
        // gets an empty findings list.
        if (e.DiskErrors14d < DiskErrorsHigh) yield break;

        // A null group list is handled the same way as an empty one, so the count-only branch
        // below covers both.
        var groups = e.DiskErrorGroups ?? Array.Empty<DiskErrorGroup>();
        // Ten or more errors here are High and fewer are Medium, with certainty Likely because no
        // device is known.
        if (groups.Count == 0)
        {
            // Counts only — no grouped breakdown was returned. Stated plainly rather than as a device
            // name the event log never gave.
            yield return Finding.Create("HW-002", Area.Hardware, e.DiskErrors14d >= 10 ? Severity.High : Severity.Medium,
                Certainty.Likely, $"{e.DiskErrors14d} disk or file system error event(s) in 14 days",
                "Windows logged storage errors. These can come from a failing drive, a loose cable, a removable drive being unplugged, or file system damage. Back up important data and check the drive.",
                Ev(EvidenceKind.EventLog, "System / disk 7, 11, 51, 153; Ntfs 55", $"{e.DiskErrors14d} events", e.CollectedAt),
                new[] { FixActionIds.BackupData });
            // Stops the iterator so the per-group loop below never runs when there are no groups.
            yield break;
        }

        // One finding per device group, largest count first, so the noisiest device heads the
        // report.
        foreach (var g in groups.OrderByDescending(x => x.Count))
        {
            // The comparison is inclusive: a span of exactly ten minutes still counts as a burst.
            var burst = g.Span <= DiskErrorBurstWindow;
            // A burst is always Medium whatever its size. For example, 40 errors within 3 minutes
            // are Medium, while 12 errors spread over days are High and 4 spread over days are
            // Medium.
            var severity = burst ? Severity.Medium : (g.Count >= 10 ? Severity.High : Severity.Medium);
            // Minutes are rounded up with a floor of 1. A zero span, such as a single event, reads
            // "1 minute(s)", and 2.3 minutes reads "3". The timing text uses local time, but the
            // evidence below formats First and Last as stored.
            var timing = burst
                ? $"all within {Math.Max(1, (int)Math.Ceiling(g.Span.TotalMinutes))} minute(s) on {g.First.LocalDateTime:yyyy-MM-dd HH:mm}"
                : $"between {g.First.LocalDateTime:yyyy-MM-dd} and {g.Last.LocalDateTime:yyyy-MM-dd}";

            // The burst case is answered directly: it is what a drive being pulled out while still
            // mounted looks like, so the report says so rather than leaving the cause unstated.
            var meaning = burst
                ? "A single burst like this usually means the drive was disconnected or lost power while in use (common with USB and external drives). If it is an internal drive, or it happens again, back up and check the drive and its cable."
                : "Errors from this device recur over time. This can mean a failing drive, a bad cable or port, or file system damage. Back up important data now and check the drive.";

            // Certainty stays Likely in both cases, because burst and recurrence are read from
            // timing alone.
            yield return Finding.Create("HW-002", Area.Hardware, severity, Certainty.Likely,
                $"{g.Count} storage error event(s) from {g.Device}",
                $"Logged {timing}. {meaning}",
                Ev(EvidenceKind.EventLog, "System / disk 7, 11, 51, 153; Ntfs 55",
                    $"{g.Device}: {g.Count} events, first {g.First:yyyy-MM-dd HH:mm:ss}, last {g.Last:yyyy-MM-dd HH:mm:ss}", e.CollectedAt),
                new[] { FixActionIds.BackupData, FixActionIds.ReviewEvents });
        }
    }

    /// <summary>
    /// The only rule here that checks whether the wrapper itself is null; that case is reported as
    /// NotRun rather than Failed.
    /// </summary>
    public static CheckResult Devices(Collected<IReadOnlyList<DeviceProblem>> devices, DateTimeOffset now)
    {
        if (devices is null) return CheckResult.NotRun("HW-003", Area.Hardware, "Devices reporting problems", "Not collected.");
        // Device evidence and findings are stamped with `now`, like the other collectors apart
        // from the event statistics.
        if (devices.Value is null) return CheckResult.Failed("HW-003", Area.Hardware, "Devices reporting problems", devices.Error ?? "unknown");

        // Error code 22 (device disabled) is not reported as a problem.
        var problems = devices.Value.Where(d => d.ErrorCode != 0 && d.ErrorCode != 22).ToList();
        // Each remaining device becomes its own Medium finding. Code 0 is excluded because the
        // filter keeps only non-zero codes; DeviceCodes.Describe supplies the readable text.
        var findings = problems.Select(d => Finding.Create("HW-003", Area.Hardware, Severity.Medium, Certainty.Confirmed,
            $"Device problem: {d.Name}",
            $"Device Manager error code {d.ErrorCode} ({DeviceCodes.Describe(d.ErrorCode)}).",
            Ev(EvidenceKind.Wmi, "Win32_PnPEntity.ConfigManagerErrorCode", $"{d.Name} [{d.DeviceClass}] code {d.ErrorCode}", now),
            new[] { FixActionIds.OpenDeviceManager })).ToList();
        return CheckResult.FromFindings("HW-003", Area.Hardware, "Devices reporting problems", findings);
    }

    /// <summary>
    /// The checks run in order and the first match decides: Security Center unavailable, then no
    /// products, then none enabled, and finally outdated definitions on enabled products.
    /// </summary>
    public static CheckResult Antivirus(Collected<SecurityStatus> security, DateTimeOffset now)
    {
        if (security.Value is null) return CheckResult.Failed("SEC-001", Area.Security, "Antivirus protection", security.Error ?? "unknown");
        var s = security.Value;
        if (!s.SecurityCenterAvailable)
            return CheckResult.NotApplicable("SEC-001", Area.Security, "Antivirus protection", "Windows Security Center is not available (for example on Windows Server).");

        // A reachable Security Center with an empty product list is reported as High, with the
        // evidence stating "0 products".
        if (s.Antivirus.Count == 0)
        {
            var f = Finding.Create("SEC-001", Area.Security, Severity.High, Certainty.Confirmed,
                "No antivirus product is registered",
                "Windows Security Center lists no antivirus product.",
                Ev(EvidenceKind.Wmi, "root\\SecurityCenter2 AntiVirusProduct", "0 products", now),
                new[] { FixActionIds.OpenWindowsSecurity });
            return CheckResult.FromFindings("SEC-001", Area.Security, "Antivirus protection", new[] { f });
        }

        // Only when no registered product has Enabled set is this High finding raised. One enabled
        // product is enough to move on.
        var anyEnabled = s.Antivirus.Any(a => a.Enabled);
        if (!anyEnabled)
        {
            var f = Finding.Create("SEC-001", Area.Security, Severity.High, Certainty.Confirmed,
                "Antivirus real-time protection is off",
                "An antivirus product is registered but none reports real-time protection as on.",
                Ev(EvidenceKind.Wmi, "root\\SecurityCenter2 AntiVirusProduct", string.Join("; ", s.Antivirus.Select(a => $"{a.Name}: enabled={a.Enabled}")), now),
                new[] { FixActionIds.OpenWindowsSecurity });
            return CheckResult.FromFindings("SEC-001", Area.Security, "Antivirus protection", new[] { f });
        }

        // Products that are not enabled are skipped here, so their definition state is never
        // reported; each enabled, outdated product gives one Medium finding.
        var outdated = s.Antivirus.Where(a => a.Enabled && !a.UpToDate).ToList();
        var findings = outdated.Select(a => Finding.Create("SEC-001", Area.Security, Severity.Medium, Certainty.Confirmed,
            $"{a.Name} definitions are out of date",
            "The active antivirus reports that its definitions are not up to date.",
            Ev(EvidenceKind.Wmi, "root\\SecurityCenter2 AntiVirusProduct", $"{a.Name}: up to date={a.UpToDate}", now),
            new[] { FixActionIds.OpenWindowsSecurity })).ToList();
        return CheckResult.FromFindings("SEC-001", Area.Security, "Antivirus protection", findings);
    }

    /// <summary>
    /// Reports all profiles whose firewall is off in a single finding rather than one finding per
    /// profile.
    /// </summary>
    public static CheckResult Firewall(Collected<SecurityStatus> security, DateTimeOffset now)
    {
        if (security.Value is null) return CheckResult.Failed("SEC-002", Area.Security, "Windows Firewall profiles", security.Error ?? "unknown");
        // Any value other than true, or an empty profile list, makes the result NotRun, since the
        // profiles cannot be judged.
        if (security.Value.FirewallReadable != true || security.Value.FirewallProfiles.Count == 0)
            return CheckResult.NotRun("SEC-002", Area.Security, "Windows Firewall profiles", "Firewall profile state could not be read.");

        // Only profiles whose Enabled equals false count as off; any other value is treated as not
        // off.
        var off = security.Value.FirewallProfiles.Where(p => p.Enabled == false).ToList();
        if (off.Count == 0) return CheckResult.Pass("SEC-002", Area.Security, "Windows Firewall profiles");

        // Names only the profiles that are off, while the evidence below lists every profile with
        // its state.
        var names = string.Join(", ", off.Select(p => p.Profile));
        var f = Finding.Create("SEC-002", Area.Security, Severity.Medium, Certainty.Likely,
            $"Windows Firewall is off for: {names}",
            "If no other firewall product protects this PC, turn Windows Firewall back on in Windows Security.",
            Ev(EvidenceKind.Wmi, "root\\StandardCimv2 MSFT_NetFirewallProfile", string.Join("; ", security.Value.FirewallProfiles.Select(p => $"{p.Profile}={p.Enabled}")), now),
            new[] { FixActionIds.OpenWindowsSecurity });
        return CheckResult.FromFindings("SEC-002", Area.Security, "Windows Firewall profiles", new[] { f });
    }

    /// <summary>
    /// Treats the pending-restart marker as three-way: null, false or true.
    /// </summary>
    public static CheckResult PendingReboot(Collected<UpdateStatus> updates, DateTimeOffset now)
    {
        if (updates.Value is null) return CheckResult.Failed("INT-001", Area.Integrity, "Pending restart", updates.Error ?? "unknown");
        // null means the markers could not be read — an unread probe is "cannot tell", not "no restart pending".
        if (updates.Value.PendingReboot is null) return CheckResult.NotRun("INT-001", Area.Integrity, "Pending restart", "Pending-restart markers could not be read.");
        // A restart is pending only when the value is true, which leads to the Low finding with a
        // Restart action.
        if (updates.Value.PendingReboot == false) return CheckResult.Pass("INT-001", Area.Integrity, "Pending restart");

        // The evidence joins the collector's reasons with "; ", so several markers appear on one
        // line.
        var f = Finding.Create("INT-001", Area.Integrity, Severity.Low, Certainty.Confirmed,
            "A restart is pending",
            "Windows is waiting for a restart to finish installing updates or changes. Repairs are more reliable after it.",
            Ev(EvidenceKind.Registry, "Pending-restart markers", string.Join("; ", updates.Value.PendingRebootReasons), now),
            new[] { FixActionIds.Restart });
        return CheckResult.FromFindings("INT-001", Area.Integrity, "Pending restart", new[] { f });
    }

    /// <summary>
    /// Measures the time from the last successful installation to `now`, not to the collection
    /// time.
    /// </summary>
    public static CheckResult UpdateRecency(Collected<UpdateStatus> updates, DateTimeOffset now)
    {
        if (updates.Value is null) return CheckResult.Failed("SEC-003", Area.Security, "Last successful Windows Update installation", updates.Error ?? "unknown");
        // With no recorded success, the collector's history error is preferred as the reason,
        // falling back to a fixed message.
        if (updates.Value.LastSuccessfulUpdate is null)
            return CheckResult.NotRun("SEC-003", Area.Security, "Last successful Windows Update installation",
                updates.Value.UpdateHistoryError ?? "No successful update found in the history.");

        // The age is a TimeSpan. For example, a last success 46.5 days before `now` gives
        // TotalDays 46.5, which exceeds 45 and is reported as "46 days".
        var age = now - updates.Value.LastSuccessfulUpdate.Value;
        // Forty-five days or less passes; anything above leads to the single Medium finding built
        // below.
        if (age.TotalDays <= UpdateAgeDaysMedium) return CheckResult.Pass("SEC-003", Area.Security, "Last successful Windows Update installation");

        var f = Finding.Create("SEC-003", Area.Security, Severity.Medium, Certainty.Confirmed,
            $"No update installed for {(int)age.TotalDays} days",
            "Windows Update history shows no successful installation in over 45 days. Updates may be paused, failing, or blocked.",
            Ev(EvidenceKind.CommandOutput, "Windows Update Agent history", $"Last success {updates.Value.LastSuccessfulUpdate:yyyy-MM-dd}", now),
            new[] { FixActionIds.OpenWindowsUpdate });
        return CheckResult.FromFindings("SEC-003", Area.Security, "Last successful Windows Update installation", new[] { f });
    }
}
