/*
 * Checks a machine snapshot against named preparation profiles and summarises the outcome. Each
 * profile is a fixed, ordered list of criterion ids. Evaluate passes every id, together with one
 * ReadinessFacts snapshot, to Criterion, which picks the matching rule and reads only the facts
 * that rule needs. The results go into a ReadinessReport, whose verdict is derived from them each
 * time it is read. A fact that is absent becomes a NotChecked criterion with a reason, so one
 * missing data source shows up as unchecked items while the other criteria are still evaluated.
 */
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;

namespace Platform.Core.Preparation;

/// <summary>A named preparation-check intent, composed of criteria. A profile evaluates criteria and produces a report — it never changes anything. The host presents a report and asks the user what to do; nothing is decided silently.</summary>
public sealed record PreparationProfile(string Id, string Title, string Purpose, IReadOnlyList<string> CriteriaIds);

/// <summary>
/// Criteria are held in the order they were evaluated, and At is the timestamp of the facts.
/// Verdict is an expression-bodied property, so it is recomputed from Criteria on every read rather
/// than stored.
/// </summary>
public sealed record ReadinessReport(PreparationProfile Profile, IReadOnlyList<Criterion> Criteria, DateTimeOffset At)
{
    /// <summary>
    /// Order sets precedence: any Fail wins over everything, then any NotChecked, then any Warn. So
    /// a profile with one unchecked item and three warnings reads "Ready with unchecked items", and
    /// an empty criteria list reads "Ready".
    /// </summary>
    public string Verdict => Criteria.Any(c => c.Result == CriterionResult.Fail) ? "Not ready"
        : Criteria.Any(c => c.Result == CriterionResult.NotChecked) ? "Ready with unchecked items"
        : Criteria.Any(c => c.Result == CriterionResult.Warn) ? "Ready with warnings" : "Ready";
}

/// <summary>Catalogue of typical preparation checks. Each criterion is evaluated against an existing measurement (inventory, health report, boot time) where one exists, and reported as NotChecked with its reason where this build cannot read the fact — it is never guessed.</summary>
public static class Readiness
{
    /// <summary>
    /// Binary gigabyte, 1,073,741,824 bytes, used for thresholds and titles alike.
    /// </summary>
    const ulong GB = 1024UL * 1024 * 1024;

    /// <summary>
    /// Each id here is matched against the switch in Criterion. An id with no arm there would show
    /// as NotChecked with "Unknown criterion." rather than throwing. Every id used by these ten
    /// profiles has an arm. Evaluate ignores the profile's Id and uses only CriteriaIds. Several
    /// profiles share ids, so changing one rule changes the outcome of every profile that lists it.
    /// </summary>
    public static readonly IReadOnlyList<PreparationProfile> Profiles =
    [
        new PreparationProfile("new-pc", "New computer setup", "Check a new or freshly installed PC before handing it to its user.", ["os-supported", "updates-recent", "no-pending-restart", "av-on", "firewall-on", "free-space-20", "no-device-problems", "drive-health"]),
        new PreparationProfile("install-assess", "Windows installation assessment", "Confirm Windows itself is in good shape after an install or repair.", ["os-supported", "health-no-critical", "no-device-problems", "drive-health", "no-pending-restart", "free-space-15"]),
        new PreparationProfile("deploy-ready", "Software deployment readiness", "Before rolling out software: space, restart state and stability.", ["free-space-20", "no-pending-restart", "stable-14d", "ram-8"]),
        new PreparationProfile("prereq", "Application prerequisite check", "Typical business-application prerequisites.", ["os-64bit", "ram-8", "free-space-15", "updates-recent"]),
        new PreparationProfile("handover", "IT support handover", "Summary of state before returning a PC to its user.", ["health-no-critical", "av-on", "firewall-on", "updates-recent", "no-pending-restart", "drive-health", "stable-14d"]),
        new PreparationProfile("perf-troubleshoot", "Performance troubleshooting", "First things to rule out when a PC is slow.", ["free-space-15", "ram-pressure", "startup-count", "boot-time", "stable-14d"]),
        new PreparationProfile("pre-upgrade", "Pre-upgrade assessment", "Before a Windows feature update or upgrade.", ["free-space-30", "no-pending-restart", "drive-health", "no-device-problems", "health-no-critical", "os-64bit"]),
        new PreparationProfile("pre-repair", "Pre-repair assessment", "Before running repairs: are backups and safety conditions in place?", ["drive-health", "free-space-15", "no-pending-restart", "stable-14d"]),
        new PreparationProfile("config-audit", "System configuration audit", "Security and configuration baseline.", ["av-on", "firewall-on", "updates-recent", "os-supported"]),
        new PreparationProfile("maintenance", "Maintenance scheduling", "Is routine maintenance due?", ["updates-recent", "uptime-30", "free-space-15", "health-no-critical"]),
    ];

    /// <summary>
    /// Criteria keep the order of the profile's CriteriaIds. The report is stamped with the facts'
    /// time, not the time of evaluation.
    /// </summary>
    public static ReadinessReport Evaluate(PreparationProfile profile, ReadinessFacts f)
        => new(profile, profile.CriteriaIds.Select(id => Criterion(id, f)).ToList(), f.At);

    /// <summary>
    /// Shorthand for a NotChecked criterion whose detail says why the fact could not be read.
    /// </summary>
    static Criterion NC(string id, string title, string why) => new(id, title, CriterionResult.NotChecked, why);

    /// <summary>
    /// Maps one criterion id to a result. Each arm first returns NotChecked with a reason if the
    /// fact it needs is absent, and otherwise compares that fact with a fixed threshold. Boundaries
    /// are inclusive on the passing side for free space, memory size, uptime, update age, startup
    /// count and boot time. For example, exactly 30 days up, 15 startup items or a 60 s boot all
    /// pass. Memory use is the exception: exactly 0.85 in use is already Warn.
    /// </summary>
    public static Criterion Criterion(string id, ReadinessFacts f)
    {
        // c is the inventory snapshot. When it is null, every arm that reads it returns
        // NotChecked: free space, OS build, architecture, memory size, memory use, uptime and
        // drive health.
        var c = f.System;
        // Only the first volume flagged IsSystem is used; no system volume makes every free-space
        // criterion NotChecked.
        var sysVol = c?.Volumes.FirstOrDefault(v => v.IsSystem);
        // This local function is shared by the three free-space arms. It captures id and sysVol,
        // so the result carries the id of the arm that called it.
        Criterion Free(ulong min)
        {
            // Integer division, so the title shows whole GB: 15 for 15UL * GB.
            var title = $"At least {min / GB} GB free on the system drive";
            // The title is built before this check, so a NotChecked result still names the
            // threshold it would have tested.
            if (sysVol is null) return NC(id, title, "System drive not read.");
            // A free size equal to the minimum counts as Pass. The half threshold uses integer
            // division on ulong. For 15 GB it is 8,053,063,680 bytes, exactly 7.5 GB, so 7.4 GB
            // free is Fail and 7.6 GB free is Warn.
            if (sysVol.FreeBytes >= min) return new Criterion(id, title, CriterionResult.Pass, Format.Bytes(sysVol.FreeBytes) + " free");
            // Below the minimum but at least half of it is Warn; under half is Fail. For example,
            // with 20 GB required, 12 GB free is Warn and 9 GB free is Fail.
            return sysVol.FreeBytes < min / 2 ? new Criterion(id, title, CriterionResult.Fail, Format.Bytes(sysVol.FreeBytes) + " free") : new Criterion(id, title, CriterionResult.Warn, Format.Bytes(sysVol.FreeBytes) + " free");
        }
        // os-supported reads the part of Build before the first dot: "22631.100" gives 22631 and
        // Pass, and 19045 gives Warn. Any other number, such as 22621, gives Fail, and an
        // unparsable build gives NotChecked. updates-recent measures age from f.At, so 45 days is
        // Warn and 61 days is Fail. av-on passes when any product is both enabled and up to date,
        // but its detail names every enabled product. Device error code 22 is ignored, and at most
        // three problem devices are named. Any disk whose HealthStatus is not exactly "Healthy"
        // fails. stable-14d fails only when a matching finding is High or above; otherwise it
        // warns.
        return id switch
        {
            "free-space-15" => Free(15UL * GB),
            "free-space-20" => Free(20UL * GB),
            "free-space-30" => Free(30UL * GB),
            "os-supported" => c is null || !int.TryParse(c.Build.Split('.')[0], out var b) ? NC(id, "Windows version still receives updates", "Build not read.")
               : b >= 22631 ? new Criterion(id, "Windows version still receives updates", CriterionResult.Pass, $"{c.OsCaption} {c.DisplayVersion} ({b})")
               : b == 19045 ? new Criterion(id, "Windows version still receives updates", CriterionResult.Warn, "Windows 10 22H2: mainstream support ended in October 2025; only paid extended updates continue.")
               : new Criterion(id, "Windows version still receives updates", CriterionResult.Fail, $"Build {b} no longer receives security updates."),
            "os-64bit" => c is null ? NC(id, "64-bit Windows", "Not read.") : new Criterion(id, "64-bit Windows", c.Architecture is "X64" or "Arm64" ? CriterionResult.Pass : CriterionResult.Fail, c.Architecture),
            "ram-8" => c is null ? NC(id, "At least 8 GB memory", "Not read.") : new Criterion(id, "At least 8 GB memory", c.TotalMemoryBytes >= 7.5 * GB ? CriterionResult.Pass : CriterionResult.Warn, Format.Bytes(c.TotalMemoryBytes)),
            "ram-pressure" => c is null ? NC(id, "Memory not under pressure", "Not read.") : new Criterion(id, "Memory not under pressure", c.MemoryUsedFraction < 0.85 ? CriterionResult.Pass : CriterionResult.Warn, Format.Percent(c.MemoryUsedFraction) + " in use at check time (single sample)"),
            "uptime-30" => c is null ? NC(id, "Restarted within 30 days", "Not read.") : new Criterion(id, "Restarted within 30 days", c.Uptime.TotalDays <= 30 ? CriterionResult.Pass : CriterionResult.Warn, $"Up {(int)c.Uptime.TotalDays} days"),
            "updates-recent" => f.Updates?.LastSuccessfulUpdate is { } last
               ? new Criterion(id, "An update was installed in the last 30 days", (f.At - last).TotalDays is var age && age <= 30 ? CriterionResult.Pass : age <= 60 ? CriterionResult.Warn : CriterionResult.Fail, $"Last successful install {last:yyyy-MM-dd}")
               : NC(id, "An update was installed in the last 30 days", f.Updates?.UpdateHistoryError ?? "Update history not read."),
            "no-pending-restart" => f.Updates?.PendingReboot is { } p ? new Criterion(id, "No restart pending", p ? CriterionResult.Fail : CriterionResult.Pass, p ? string.Join(", ", f.Updates!.PendingRebootReasons) : "None")
               : NC(id, "No restart pending", "Not read."),
            "av-on" => f.Security is null ? NC(id, "Antivirus on and up to date", "Not read.")
               : !f.Security.SecurityCenterAvailable ? NC(id, "Antivirus on and up to date", "Security Center not available (Windows Server).")
               : f.Security.Antivirus.Any(a => a.Enabled && a.UpToDate) ? new Criterion(id, "Antivirus on and up to date", CriterionResult.Pass, string.Join(", ", f.Security.Antivirus.Where(a => a.Enabled).Select(a => a.Name)))
               : new Criterion(id, "Antivirus on and up to date", CriterionResult.Fail, f.Security.Antivirus.Count == 0 ? "No antivirus registered" : "Not enabled or out of date"),
            "firewall-on" => f.Security?.FirewallReadable is true
               ? f.Security.FirewallProfiles.Where(p => !p.Enabled).Select(p => p.Profile).ToList() is var off && off.Count == 0
                 ? new Criterion(id, "Firewall on for all profiles", CriterionResult.Pass, "All on")
                 : new Criterion(id, "Firewall on for all profiles", CriterionResult.Warn, "Off: " + string.Join(", ", off) + " (another firewall may be in charge)")
               : NC(id, "Firewall on for all profiles", "Not read."),
            "no-device-problems" => f.Devices is null ? NC(id, "No device problems", "Not read.")
               : f.Devices.Where(d => d.ErrorCode != 0 && d.ErrorCode != 22).ToList() is var bad && bad.Count == 0 ? new Criterion(id, "No device problems", CriterionResult.Pass, "None")
               : new Criterion(id, "No device problems", CriterionResult.Warn, string.Join("; ", bad.Take(3).Select(d => $"{d.Name} (code {d.ErrorCode})"))),
            "drive-health" => c is null || c.PhysicalDisks.Count == 0 ? NC(id, "Drives report no problems", "Drive health not exposed.")
               : c.PhysicalDisks.Where(d => d.HealthStatus != "Healthy").ToList() is var bdisks && bdisks.Count == 0
                 ? new Criterion(id, "Drives report no problems", CriterionResult.Pass, "No warning signs reported by the drives (this is not a guarantee)")
                 : new Criterion(id, "Drives report no problems", CriterionResult.Fail, string.Join("; ", bdisks.Select(d => d.FriendlyName + ": " + d.HealthStatus))),
            "health-no-critical" => f.Health is null ? NC(id, "No critical or important health findings", "Run a health check first.")
               : f.Health.AllFindings.Where(x => x.Severity >= Severity.High).ToList() is var crit && crit.Count == 0
                 ? new Criterion(id, "No critical or important health findings", CriterionResult.Pass, $"{f.Health.ChecksRan} of {f.Health.ChecksApplicable} checks ran")
                 : new Criterion(id, "No critical or important health findings", CriterionResult.Fail, string.Join("; ", crit.Take(3).Select(x => x.Title))),
            "stable-14d" => f.Health is null ? NC(id, "No crashes or unexpected shutdowns in 14 days", "Run a health check first.")
               : f.Health.AllFindings.Where(x => x.RuleId is "STAB-001" or "STAB-002").ToList() is var inst && inst.Count == 0
                 ? new Criterion(id, "No crashes or unexpected shutdowns in 14 days", CriterionResult.Pass, "None recorded")
                 : new Criterion(id, "No crashes or unexpected shutdowns in 14 days", inst.Any(x => x.Severity >= Severity.High) ? CriterionResult.Fail : CriterionResult.Warn, string.Join("; ", inst.Select(x => x.Title))),
            "startup-count" => f.EnabledStartupItems is { } n ? new Criterion(id, "Reasonable number of startup programs", n <= 15 ? CriterionResult.Pass : CriterionResult.Warn, $"{n} enabled (review each; more is not automatically a problem)")
               : NC(id, "Reasonable number of startup programs", "Startup list not read."),
            "boot-time" => f.LastBootSeconds is { } s ? new Criterion(id, "Boot time", s <= 60 ? CriterionResult.Pass : CriterionResult.Warn, $"Last boot took {s:0} s")
               : NC(id, "Boot time", "Boot timing needs administrator rights to read."),
            _ => NC(id, id, "Unknown criterion."),
        };
    }
}
