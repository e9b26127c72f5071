/*
 * These tests run HealthRules over hand-built data and then HealthScoring over the results,
 * covering rule thresholds, area status, overall status and the 0–100 index. Profile, Events and
 * Security build a baseline machine whose parameters each test adjusts. Run wraps every input as a
 * successful collection and evaluates at the fixed Now. Failed collections are fed in through
 * Collected.Fail to show that checks then do not run and the index is withheld.
 */
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;

namespace Platform.Tests.Core;

public class HealthTests
{
    /// <summary>
    /// A fixed clock keeps date-based rules, such as update age and the 7-day crash count, the same
    /// on every run.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    const ulong GB = 1024UL * 1024 * 1024;

    /// <summary>
    /// C: is the system volume, with 200 of 500 GB free (40%) by default. D: has 10 of 1000 GB
    /// free, and the removable E: has 16 GB with nothing free. Memory defaults to 8 of 16 GB
    /// available, and the one physical disk takes its health string from the parameter.
    /// </summary>
    public static SystemProfile Profile(ulong sysFree = 200 * GB, ulong sysTotal = 500 * GB, string health = "Healthy",
        ulong availMem = 8 * GB, TimeSpan? uptime = null, string build = "26100") =>
        new("PC", "Windows 11 Pro", "Pro", "24H2", build, "X64", uptime ?? TimeSpan.FromDays(2), false, "Maker", "Model", "1.0",
            "CPU", 4, 8, 16 * GB, availMem, ["GPU"],
            [new VolumeInfo("C:\\", "", "NTFS", "Fixed", sysTotal, sysFree, true),
             new VolumeInfo("D:\\", "", "NTFS", "Fixed", 1000 * GB, 10 * GB, false),
             new VolumeInfo("E:\\", "", "FAT32", "Removable", 16 * GB, 0, false)],
            [new PhysicalDiskInfo("Disk 0", "SSD", "NVMe", 500 * GB, health, ["OK"])], []);

    /// <summary>
    /// Two crash groups are always included (app.exe 5 times, other.exe 4), so STAB-003 always
    /// reports; the healthy test filters it out.
    /// </summary>
    public static EventStats Events(int shutdowns = 0, int bugChecks = 0, int diskErrors = 0, IReadOnlyList<DiskErrorGroup>? groups = null) =>
        new(shutdowns, bugChecks, diskErrors, 0, [new CrashGroup("app.exe", 5, Now), new CrashGroup("other.exe", 4, Now)], Now, groups);

    /// <summary>
    /// The Domain firewall profile is always on; only Public follows the parameter.
    /// </summary>
    public static SecurityStatus Security(bool firewallOn = true) =>
        new(true, [new AntivirusProduct("Defender", true, true)], [("Domain", true), ("Public", firewallOn)], true);

    static IReadOnlyList<CheckResult> Run(SystemProfile p, EventStats e, IReadOnlyList<DeviceProblem> devices, SecurityStatus s, UpdateStatus u) =>
        HealthRules.Evaluate(Collected<SystemProfile>.Ok(p), Collected<EventStats>.Ok(e),
            Collected<IReadOnlyList<DeviceProblem>>.Ok(devices), Collected<SecurityStatus>.Ok(s), Collected<UpdateStatus>.Ok(u), Now);

    [Fact]
    public void Rules_and_scoring_turn_a_machine_into_an_assessment()
    {
        // C: has 20 of 500 GB free, which is 4%. There are three shutdowns, device problems with
        // codes 10 and 22, the Public firewall is off, and the update status carries a CBS entry
        // and a last update 50 days ago.
        var checks = Run(Profile(sysFree: 20 * GB), Events(shutdowns: 3),
            [new DeviceProblem("Camera", "Image", 10), new DeviceProblem("Old NIC", "Net", 22)],
            Security(firewallOn: false), new UpdateStatus(true, ["CBS"], Now.AddDays(-50), null));
        var a = HealthScoring.Assess(checks, Now, Now);

        Finding One(string rule) => Assert.Single(a.AllFindings, f => f.RuleId == rule);
        Assert.Equal(Severity.High, One("STO-001").Severity);          // 4% free
        Assert.Equal(Severity.Low, One("STO-002").Severity);           // D: 1% free; removable E: ignored
        Assert.Equal(Severity.High, One("STAB-001").Severity);
        Assert.Equal("app.exe crashed 5 times in 7 days", One("STAB-003").Title);
        Assert.Contains("the device cannot start", One("HW-003").Explanation);
        Assert.Equal("Windows Firewall is off for: Public", One("SEC-002").Title);
        Assert.Equal([FixActionIds.Restart], One("INT-001").RecommendedActions);
        Assert.Equal([FixActionIds.OpenWindowsUpdate], One("SEC-003").RecommendedActions);

        Assert.Equal(AreaStatus.NeedsAttention, a.Overall);
        Assert.Equal(AreaStatus.MinorIssues, a.Areas.Single(x => x.Area == Area.Integrity).Status);
        // High 10 + Low 1 + High 10 + Medium 3 + Medium 3 + Medium 3 + Low 1 + Medium 3 = 34
        Assert.Equal(66, a.Index);
        // Areas follow declaration order; one with no applicable checks is left out.
        Assert.Equal([Area.Stability, Area.Storage, Area.Performance, Area.Hardware, Area.Security, Area.Integrity], a.Areas.Select(x => x.Area));
    }

    [Fact]
    public void A_healthy_machine_has_no_findings_and_a_full_index()
    {
        // STAB-003 and STO-002 are dropped because the fixed crash groups and D:'s 1% free space
        // would otherwise report them.
        var a = HealthScoring.Assess(Run(Profile(), Events(), [], Security(), new UpdateStatus(false, [], Now.AddDays(-3), null))
            .Where(c => c.CheckId != "STAB-003" && c.CheckId != "STO-002").ToList(), Now, Now);
        Assert.Empty(a.AllFindings);
        Assert.Equal(AreaStatus.NoIssuesFound, a.Overall);
        Assert.Equal(100, a.Index);
    }

    [Fact]
    public void Failed_collectors_lower_coverage_and_hide_the_index()
    {
        // Only the update collector succeeds, and its last field carries the reason "history". So
        // SEC-003 is NotRun with that reason, no check counts as run, and the index is null
        // instead of 100.
        var a = HealthScoring.Assess(HealthRules.Evaluate(Collected<SystemProfile>.Fail("wmi"), Collected<EventStats>.Fail("log"),
            Collected<IReadOnlyList<DeviceProblem>>.Fail("x"), Collected<SecurityStatus>.Fail("x"), Collected<UpdateStatus>.Ok(new UpdateStatus(null, [], null, "history")), Now), Now, Now);
        Assert.Null(a.Index);
        Assert.Equal(AreaStatus.InsufficientData, a.Overall);
        Assert.Equal(0, a.ChecksRan);
        Assert.Contains(a.Checks, c => c.CheckId == "SEC-003" && c.Outcome == CheckOutcome.NotRun && c.Reason == "history");
    }

    /// <summary>
    /// This builds a finding with a chosen rule and severity and fixed values for everything else,
    /// for the pure scoring tests.
    /// </summary>
    static Finding F(string rule, Severity s) => Finding.Create(rule, Area.Storage, s, Certainty.Confirmed, "t", "e",
        new Evidence(EvidenceKind.Metric, "s", "x", Now));

    [Fact]
    public void Area_status_rules_follow_their_order()
    {
        // Three Medium findings give NeedsAttention, while two give only MinorIssues.
        Assert.Equal(AreaStatus.NeedsAttention, HealthScoring.StatusFor([F("a", Severity.Medium), F("b", Severity.Medium), F("c", Severity.Medium)], 1, 1));
        Assert.Equal(AreaStatus.MinorIssues, HealthScoring.StatusFor([F("a", Severity.Medium), F("b", Severity.Medium)], 1, 1));
        // A finding decides before coverage does; Info alone does not.
        Assert.Equal(AreaStatus.MinorIssues, HealthScoring.StatusFor([F("a", Severity.Low)], 1, 4));
        // The last two arguments act as coverage. 3 of 4 gives InsufficientData but 4 of 5 does
        // not, so the cutoff lies above 75% and at or below 80%.
        Assert.Equal(AreaStatus.InsufficientData, HealthScoring.StatusFor([F("a", Severity.Info)], 3, 4));
        Assert.Equal(AreaStatus.NoIssuesFound, HealthScoring.StatusFor([], 4, 5));
        // A Critical finding sets the status even when the coverage count is zero.
        Assert.Equal(AreaStatus.Critical, HealthScoring.StatusFor([F("a", Severity.Critical)], 0, 1));
    }

    [Fact]
    public void Overall_ranks_insufficient_data_above_no_issues_only()
    {
        AreaAssessment A(AreaStatus s) => new(Area.Storage, s, 1, 1, []);
        // InsufficientData outranks NoIssuesFound but loses to MinorIssues.
        Assert.Equal(AreaStatus.InsufficientData, HealthScoring.Overall([A(AreaStatus.NoIssuesFound), A(AreaStatus.InsufficientData)]));
        Assert.Equal(AreaStatus.MinorIssues, HealthScoring.Overall([A(AreaStatus.InsufficientData), A(AreaStatus.MinorIssues)]));
    }

    [Fact]
    public void Index_counts_only_the_worst_severity_per_rule_and_floors_at_zero()
    {
        // All three findings share rule "a", so only the High one counts: 100 − 10 = 90.
        Assert.Equal(90, HealthScoring.ComputeIndex([F("a", Severity.Medium), F("a", Severity.High), F("a", Severity.Medium)]));
        // Five Critical findings on distinct rules would take the index below zero, so it is
        // clamped at 0.
        Assert.Equal(0, HealthScoring.ComputeIndex(Enumerable.Range(0, 5).Select(i => F("r" + i, Severity.Critical))));
    }

    [Fact]
    public void Disk_errors_in_one_short_burst_are_medium_and_spread_errors_are_high()
    {
        // 40 errors within 3 minutes, compared with 12 errors spread over 5 days.
        var burst = new DiskErrorGroup("USB stick", 40, Now, Now.AddMinutes(3));
        var spread = new DiskErrorGroup("Disk 0", 12, Now.AddDays(-5), Now);
        var hw = HealthRules.StabilityChecks(Collected<EventStats>.Ok(Events(diskErrors: 52, groups: [burst, spread])))
            .Single(c => c.CheckId == "HW-002");
        // Splitting the title on " from " yields the device name; the findings follow group order.
        Assert.Equal([("USB stick", Severity.Medium), ("Disk 0", Severity.High)],
            hw.Findings.Select(f => (f.Title.Split(" from ")[1], f.Severity)));
        // Without groups, a bare count of 10 still gives a single High finding.
        var countOnly = HealthRules.StabilityChecks(Collected<EventStats>.Ok(Events(diskErrors: 10))).Single(c => c.CheckId == "HW-002");
        Assert.Equal(Severity.High, Assert.Single(countOnly.Findings).Severity);
    }

    [Fact]
    public void Drive_health_and_memory_edges()
    {
        // A lower-case "unhealthy" still counts as Critical, and "Warning" gives High.
        Assert.Equal(Severity.Critical, HealthRules.DriveHealth(Collected<SystemProfile>.Ok(Profile(health: "unhealthy")), Now).Findings[0].Severity);
        Assert.Equal(Severity.High, HealthRules.DriveHealth(Collected<SystemProfile>.Ok(Profile(health: "Warning")), Now).Findings[0].Severity);
        // With no physical disks the check reports NotRun instead of passing.
        Assert.Equal(CheckOutcome.NotRun, HealthRules.DriveHealth(Collected<SystemProfile>.Ok(Profile() with { PhysicalDisks = [] }), Now).Outcome);
        // Exactly 90% in use is reported.
        Assert.Equal(CheckOutcome.Finding, HealthRules.MemoryPressure(Collected<SystemProfile>.Ok(Profile(availMem: 16 * GB / 10)), Now).Outcome);
        // 30 days of uptime is reported.
        Assert.Equal(CheckOutcome.Finding, HealthRules.Uptime(Collected<SystemProfile>.Ok(Profile(uptime: TimeSpan.FromDays(30))), Now).Outcome);
    }

    [Fact]
    public void Antivirus_distinguishes_none_off_and_outdated()
    {
        // Only the antivirus list of the baseline is replaced.
        CheckResult Av(params AntivirusProduct[] p) => HealthRules.Antivirus(Collected<SecurityStatus>.Ok(Security() with { Antivirus = p }), Now);
        Assert.Equal("No antivirus product is registered", Av().Findings[0].Title);
        Assert.Equal("Antivirus real-time protection is off", Av(new AntivirusProduct("X", false, true)).Findings[0].Title);
        // One product is on but outdated and the other is off and outdated. Because one product is
        // on, there is no "off" finding, and the outdated state gives a single Medium finding.
        Assert.Equal(Severity.Medium, Assert.Single(Av(new AntivirusProduct("X", true, false), new AntivirusProduct("Y", false, false)).Findings).Severity);
        // Without Security Center the check is NotApplicable, rather than reporting that no
        // antivirus is registered.
        Assert.Equal(CheckOutcome.NotApplicable, HealthRules.Antivirus(Collected<SecurityStatus>.Ok(Security() with { SecurityCenterAvailable = false }), Now).Outcome);
    }
}
