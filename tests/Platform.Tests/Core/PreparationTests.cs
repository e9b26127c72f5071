/*
 * Tests the readiness checks that grade a machine's collected facts against named criteria, along
 * with the performance baseline comparison and the diff of two registry export texts. Facts builds
 * a ReadinessFacts with only the parts a test passes and a fixed clock, so every other input
 * reaches the criteria as null. Result runs one criterion by id and returns only its grade. The
 * profile test checks the per-criterion report and the overall verdict. The other tests probe one
 * criterion's boundaries at a time.
 */
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Preparation;
using Platform.Core.RegistryTools;

namespace Platform.Tests.Core;

public class PreparationTests
{
    /// <summary>
    /// Binary gigabyte, so thresholds can be written in bytes, for example 10 * GB =
    /// 10,737,418,240.
    /// </summary>
    const ulong GB = 1024UL * 1024 * 1024;
    /// <summary>
    /// Shares the clock with the HealthTests helpers, so the update and finding dates built here
    /// line up with the profiles they return.
    /// </summary>
    static readonly DateTimeOffset Now = HealthTests.Now;

    /// <summary>
    /// The null-forgiving operators pass nulls through on purpose; a criterion whose facts are null
    /// reports NotChecked, as the empty Facts() call in the free-space test shows.
    /// </summary>
    static ReadinessFacts Facts(SystemProfile? system = null, HealthAssessment? health = null, UpdateStatus? updates = null,
        SecurityStatus? security = null, IReadOnlyList<DeviceProblem>? devices = null) =>
        new(system!, health!, updates!, security!, devices!, null, null, null, Now);

    static CriterionResult Result(string id, ReadinessFacts f) => Readiness.Criterion(id, f).Result;

    [Fact]
    public void A_profile_reports_each_criterion_and_a_verdict()
    {
        // The "new-pc" profile is looked up by id from the built-in profile list.
        var profile = Readiness.Profiles.Single(p => p.Id == "new-pc");
        var report = Readiness.Evaluate(profile, Facts(HealthTests.Profile(), null,
            new UpdateStatus(false, [], Now.AddDays(-10), null), HealthTests.Security(firewallOn: false),
            [new DeviceProblem("Disabled", "Net", 22)]));
        // One entry per criterion id, in the profile's own order.
        Assert.Equal(profile.CriteriaIds, report.Criteria.Select(c => c.Id));
        Assert.Equal(Now, report.At);
        // A firewall that is off is graded Warn rather than Fail, and the detail names the profile
        // that is off.
        Assert.Equal(CriterionResult.Warn, report.Criteria.Single(c => c.Id == "firewall-on").Result);
        Assert.Equal("Off: Public (another firewall may be in charge)", report.Criteria.Single(c => c.Id == "firewall-on").Detail);
        // The single device entry here is a disabled device (code 22), and the criterion still
        // passes.
        Assert.Equal(CriterionResult.Pass, report.Criteria.Single(c => c.Id == "no-device-problems").Result);
        Assert.Equal("Ready with warnings", report.Verdict);
        // With only the system profile known, some criteria stay NotChecked, and the verdict says
        // so instead of reporting warnings.
        Assert.Equal("Ready with unchecked items", Readiness.Evaluate(profile, Facts(HealthTests.Profile())).Verdict);
    }

    [Fact]
    public void Free_space_is_pass_warn_or_fail_around_half_the_minimum()
    {
        // With a 20 GB minimum, exactly 20 GB passes, exactly half (10 GB) still warns, and one
        // byte below half fails.
        Assert.Equal(CriterionResult.Pass, Result("free-space-20", Facts(HealthTests.Profile(sysFree: 20 * GB))));
        Assert.Equal(CriterionResult.Warn, Result("free-space-20", Facts(HealthTests.Profile(sysFree: 10 * GB))));
        Assert.Equal(CriterionResult.Fail, Result("free-space-20", Facts(HealthTests.Profile(sysFree: 10 * GB - 1))));
        Assert.Equal(CriterionResult.NotChecked, Result("free-space-20", Facts()));
    }

    [Fact]
    public void Windows_build_and_update_age_have_three_outcomes()
    {
        // The build may carry a revision after a dot. "19045" is the lowest build that warns and
        // "19044" fails.
        Assert.Equal(CriterionResult.Pass, Result("os-supported", Facts(HealthTests.Profile(build: "22631.1"))));
        Assert.Equal(CriterionResult.Warn, Result("os-supported", Facts(HealthTests.Profile(build: "19045"))));
        Assert.Equal(CriterionResult.Fail, Result("os-supported", Facts(HealthTests.Profile(build: "19044"))));
        // The third UpdateStatus argument is the date that is aged against Now.
        CriterionResult Age(int days) => Result("updates-recent", Facts(updates: new UpdateStatus(false, [], Now.AddDays(-days), null)));
        // Up to 30 days passes, up to 60 warns, and 61 fails, so both boundaries are inclusive.
        Assert.Equal([CriterionResult.Pass, CriterionResult.Warn, CriterionResult.Fail], [Age(30), Age(60), Age(61)]);
    }

    [Fact]
    public void Health_criteria_count_high_findings_as_critical_or_important()
    {
        // Builds an assessment with a single confirmed stability finding whose severity is the
        // only thing that varies.
        HealthAssessment With(Severity s) => new(Now, Now, [], [new AreaAssessment(Area.Stability, AreaStatus.MinorIssues, 1, 1,
            [Finding.Create("STAB-001", Area.Stability, s, Certainty.Confirmed, "shutdowns", "", new Evidence(EvidenceKind.EventLog, "", "", Now))])], AreaStatus.MinorIssues, 90);
        // A High finding counts as critical for this criterion, while Medium does not.
        Assert.Equal(CriterionResult.Fail, Result("health-no-critical", Facts(health: With(Severity.High))));
        Assert.Equal(CriterionResult.Pass, Result("health-no-critical", Facts(health: With(Severity.Medium))));
        // For the stability window, even a Low finding warns and a Critical one fails.
        Assert.Equal(CriterionResult.Warn, Result("stable-14d", Facts(health: With(Severity.Low))));
        Assert.Equal(CriterionResult.Fail, Result("stable-14d", Facts(health: With(Severity.Critical))));
    }

    [Fact]
    public void Baselines_compare_after_against_before()
    {
        var a = new PerfBaseline("a", "before", Now, 10, 50, 4 * GB, 100, 12, 40, 100 * GB);
        // The after baseline changes CPU, commit and startup items and drops the boot time,
        // leaving the other metrics unchanged.
        var rows = Baselines.Compare(a, a with { CpuPercentAvg = 12.5, CommitBytes = 3 * GB, ProcessCount = 100, EnabledStartupItems = 9, LastBootSeconds = null });
        // Signed changes use "+", "±0" and the minus sign "−". CPU 10 → 12.5 gives "+2.5 points",
        // commit 4 GB → 3 GB gives "−1 GB", and startup items 12 → 9 gives "−3". The boot-time row
        // is left out because one side is null, which leaves six rows.
        Assert.Equal(["+2.5 points", "±0 points", "−1 GB", "±0", "±0 GB", "−3"], rows.Select(r => r.Change));
        // The startup row comes last, so row order is not the order of the record's fields.
        Assert.Equal("Enabled startup programs", rows[^1].Metric);
    }

    [Fact]
    public void Reg_export_diff_lists_key_and_value_changes()
    {
        // The before export uses CRLF line endings, a value name holding an escaped quote and an
        // equals sign, a hex value continued onto a second line, and a default value (@).
        const string before = "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_CURRENT_USER\\Software\\App]\r\n\"Path\"=\"C:\\\\App\"\r\n" +
            "\"a\\\"b=c\"=dword:00000001\r\n\"List\"=hex:01,02,\\\r\n  03\r\n@=\"default\"\r\n\r\n[HKEY_CURRENT_USER\\Software\\App\\Old]\r\n\"x\"=\"1\"\r\n";
        // The after export uses LF endings, lower-cases a key and a value name, changes Path,
        // writes List on one line, drops the default value, and replaces the Old subkey with an
        // empty New one.
        const string after = "Windows Registry Editor Version 5.00\n\n[HKEY_CURRENT_USER\\Software\\app]\n\"path\"=\"D:\\\\App\"\n" +
            "\"a\\\"b=c\"=dword:00000001\n\"List\"=hex:01,02,03\n\n[HKEY_CURRENT_USER\\Software\\App\\New]\n";
        var parsed = RegExportDiff.Parse(before);
        // Parsing joins the continued line "hex:01,02,\" + "  03" into "hex:01,02,03". Value names
        // keep their surrounding quotes as dictionary keys.
        Assert.Equal("hex:01,02,03", parsed["HKEY_CURRENT_USER\\Software\\App"]["\"List\""]);
        // Key and value names match case-insensitively and line endings do not matter, so only
        // real changes appear. The tricky value name and List are equal. Lines come out in key
        // order, with value changes before removals, and an added or removed key reports its value
        // count.
        Assert.Equal(
        [
            new RegDiffLine("HKEY_CURRENT_USER\\Software\\App", "Value changed", "\"Path\": \"C:\\\\App\" → \"D:\\\\App\""),
            new RegDiffLine("HKEY_CURRENT_USER\\Software\\App", "Value removed", "@=\"default\""),
            new RegDiffLine("HKEY_CURRENT_USER\\Software\\App\\New", "Key added", "0 value(s)"),
            new RegDiffLine("HKEY_CURRENT_USER\\Software\\App\\Old", "Key removed", "1 value(s)"),
        ], RegExportDiff.Compare(before, after));
    }
}
