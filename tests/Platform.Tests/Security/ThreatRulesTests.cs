/*
 * Runs ThreatRules.Evaluate on inputs from Clean, where every part was read and nothing is wrong.
 * Each test swaps one part with a with-expression to see which finding, severity, check outcome
 * and verdict that part produces. The helpers and Now are public because FixAndReputationTests
 * imports them. PupList is also tested directly.
 */
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Monitoring;
using Platform.Core.Software;
using Platform.Security;
using Platform.Security.Ui;

namespace Platform.Tests.Security;

public class ThreatRulesTests
{
    /// <summary>
    /// A fixed clock keeps ages and timestamps the same on every run.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// This is the set of folders the rules judge file locations against.
    /// </summary>
    public static readonly ThreatEnvironment Env = new(@"C:\Windows", @"C:\Users\Ann\AppData\Local\Temp\",
        @"C:\Users\Ann\Downloads", @"C:\Users\Public", @"C:\Users\Ann");

    /// <summary>
    /// The status is healthy unless changed. For age, 8 gives a Medium finding and 7 gives none.
    /// </summary>
    public static DefenderStatus Defender(bool realTime = true, string mode = "Normal", bool enabled = true, int age = 1) =>
        new(enabled, realTime, true, true, age, null, 1, 1, mode, "4.18");

    /// <summary>
    /// An enabled start-up entry, unsigned unless told otherwise, under the user Run key by
    /// default.
    /// </summary>
    public static AutostartSubject Start(string name, string path, SignatureState sig = SignatureState.Unsigned,
        string where = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run") => new(name, path, true, sig, "", where);

    /// <summary>Everything read and nothing wrong, unless a part is replaced.</summary>
    public static ThreatInputs Clean(Collected<DefenderStatus>? defender = null, params AutostartSubject[] autostart) =>
        new(Env, defender ?? Collected<DefenderStatus>.Ok(Defender()), Collected<IReadOnlyList<AutostartSubject>>.Ok(autostart),
            Collected<IReadOnlyList<ProcessIdentity>>.Ok([]))
        {
            // Security lists only Windows Defender as an antivirus, which the passive-mode test
            // relies on; the hosts file and the hijack points hold harmless values.
            Security = new SecurityStatus(true, [new AntivirusProduct("Windows Defender", true, true)], [("Domain", true)], true),
            Detections = Collected<IReadOnlyList<ThreatDetection>>.Ok([]),
            Protections = Collected<WindowsProtections>.Ok(new([new("Domain", true)], true, 5, true, 1, 0, new([], [], []), "")),
            Programs = [],
            Hosts = Collected<string>.Ok("127.0.0.1 localhost\n"),
            Tasks = Collected<IReadOnlyList<ScheduledTaskSubject>>.Ok([]),
            Services = Collected<IReadOnlyList<ServiceSubject>>.Ok([]),
            Hijacks = Collected<HijackPoints>.Ok(new("explorer.exe", "", @"C:\Windows\system32\userinit.exe,", "", [], false, "", [])),
            Network = Collected<NetworkHijackSettings>.Ok(new(false, null, null, [], [], false)),
        };

    public static ThreatReport Report(ThreatInputs i) => new(Now, ThreatRules.Evaluate(i, Now));

    static InstalledApp App(string name, string? publisher = null) =>
        new("k", name, publisher, "1", null, null, null, default, null, null, null, false);

    [Fact]
    public void A_clean_machine_is_protected_with_all_twelve_checks_run()
    {
        var report = Report(Clean());
        Assert.Equal(ThreatVerdict.Protected, report.Verdict);
        Assert.Equal(12, report.ChecksRan);
        // Check ids run from THR-001 to THR-012 in order, written with three digits.
        Assert.Equal(Enumerable.Range(1, 12).Select(n => $"THR-{n:000}"), report.Checks.Select(c => c.CheckId));
    }

    [Fact]
    public void Real_time_protection_off_puts_the_pc_at_risk()
    {
        // Real-time protection off gives AtRisk on its own, which the view model shows as
        // NeedsAttention.
        var report = Report(Clean(Collected<DefenderStatus>.Ok(Defender(realTime: false))));
        Assert.Equal(ThreatVerdict.AtRisk, report.Verdict);
        Assert.Equal(AreaStatus.NeedsAttention, ThreatCheckViewModel.StatusOf(report));
    }

    [Fact]
    public void An_unwanted_program_only_asks_for_review()
    {
        // Only the first program name matches the list, leaving one Low THR-005 finding, which
        // gives just Review.
        var report = Report(Clean() with { Programs = [App("Ask Toolbar 2.1"), App("Desktop Helper")] });
        Assert.Equal(ThreatVerdict.Review, report.Verdict);
        var f = Assert.Single(report.Findings);
        Assert.Equal(("THR-005", Severity.Low), (f.RuleId, f.Severity));
    }

    [Fact]
    public void Unread_defender_status_makes_the_report_unknown_not_protected()
    {
        // The failed read turns THR-001 into NotRun with the failure text as its reason, and the
        // verdict becomes Unknown, not Protected.
        var report = Report(Clean(Collected<DefenderStatus>.Fail("WMI: access denied")));
        Assert.Equal(ThreatVerdict.Unknown, report.Verdict);
        var key = report.Checks.Single(c => c.CheckId == "THR-001");
        Assert.Equal(CheckOutcome.NotRun, key.Outcome);
        Assert.Contains("access denied", key.Reason);
    }

    [Fact]
    public void Inputs_that_were_not_read_give_checks_that_did_not_run()
    {
        // Only the three required inputs are given and the start-ups fail to read, so just 2
        // checks run. The verdict still stays Protected.
        var report = Report(new ThreatInputs(Env, Collected<DefenderStatus>.Ok(Defender()),
            Collected<IReadOnlyList<AutostartSubject>>.Fail("no"), Collected<IReadOnlyList<ProcessIdentity>>.Ok([])));
        Assert.Equal(2, report.ChecksRan);
        Assert.Equal(ThreatVerdict.Protected, report.Verdict);
    }

    [Fact]
    public void Passive_defender_is_fine_only_beside_another_antivirus_that_is_on()
    {
        var passive = Collected<DefenderStatus>.Ok(Defender(mode: "Passive mode"));
        // Another enabled antivirus makes passive mode fine. Clean's own Security, listing only
        // Windows Defender, gives AtRisk, and no Security at all gives Unknown.
        Assert.Equal(ThreatVerdict.Protected, Report(Clean(passive) with
        {
            Security = new SecurityStatus(true, [new AntivirusProduct("Other AV", true, true)], [], true),
        }).Verdict);
        Assert.Equal(ThreatVerdict.AtRisk, Report(Clean(passive)).Verdict);
        Assert.Equal(ThreatVerdict.Unknown, Report(Clean(passive) with { Security = null }).Verdict);
    }

    [Fact]
    public void Old_definitions_ask_for_review()
    {
        var f = Assert.Single(Report(Clean(Collected<DefenderStatus>.Ok(Defender(age: 8)))).Findings);
        Assert.Equal(Severity.Medium, f.Severity);
        Assert.Empty(Report(Clean(Collected<DefenderStatus>.Ok(Defender(age: 7)))).Findings);
    }

    [Fact]
    public void Unsigned_start_up_programs_weigh_by_where_they_sit()
    {
        // Unsigned in temp or the recycle bin is High, in the roaming profile Medium, and under
        // Program Files nothing. A valid signature clears even a downloads file, and an invalid
        // one is High even under Program Files.
        var report = Report(Clean(null,
            Start("Tmp", @"C:\Users\Ann\AppData\Local\Temp\x.exe"),
            Start("Prof", @"C:\Users\Ann\AppData\Roaming\y.exe"),
            Start("Bin", @"D:\$Recycle.Bin\S-1\z.exe"),
            Start("Prog", @"C:\Program Files\App\app.exe"),
            Start("Signed", @"C:\Users\Ann\Downloads\s.exe", SignatureState.Valid),
            Start("Broken", @"C:\Program Files\App\b.exe", SignatureState.Invalid)));
        // Each title quotes the entry's name, so the text after the first double quote is the
        // name.
        var bySeverity = report.Findings.ToDictionary(f => f.Title.Split('"')[1], f => f.Severity);
        Assert.Equal(new Dictionary<string, Severity>
        {
            ["Tmp"] = Severity.High, ["Prof"] = Severity.Medium, ["Bin"] = Severity.High, ["Broken"] = Severity.High,
        }, bySeverity);
        Assert.All(report.Findings, f => Assert.Contains(f.Title.Split('"')[1], f.Evidence[0].Summary));
        // Running programs are weighed the same way, except the app's own process.
        ProcessIdentity Run(int pid, string file, bool own) => new(pid, file, @"C:\Users\Ann\Downloads\" + file,
            new SignatureInfo(SignatureState.Unsigned, null, false), 1, own, false);
        // The app's own process is skipped even though it is unsigned, so only pid 2 is flagged,
        // with its pid and signature state at the end of the summary.
        var running = Report(Clean() with { Running = Collected<IReadOnlyList<ProcessIdentity>>.Ok([Run(1, "app.exe", true), Run(2, "x.exe", false)]) });
        Assert.EndsWith(@"x.exe (PID 2, unsigned)", Assert.Single(running.Findings).Evidence[0].Summary);
    }

    [Fact]
    public void Hosts_file_blocking_is_fine_but_redirects_ask_for_review()
    {
        // The comment line and the blocking lines give nothing; only the fourth line points a name
        // at an ordinary address. Lines count from 1 including the comment, and the evidence
        // quotes that line with its trailing comment.
        var hosts = "# comment 1.2.3.4 evil\n0.0.0.0 ads.example.com\n127.0.0.1 update.microsoft.com\n10.0.0.5 bank.example.com # moved\n";
        var f = Assert.Single(Report(Clean() with { Hosts = Collected<string>.Ok(hosts) }).Findings);
        Assert.Equal((Severity.Medium, "Line 4: 10.0.0.5 bank.example.com # moved"), (f.Severity, Assert.Single(f.Evidence).Summary));
    }

    [Fact]
    public void Every_exclusion_is_listed_for_review()
    {
        // One excluded folder, extension and process give a single Low THR-004 finding with one
        // evidence line each.
        var protections = new WindowsProtections([], true, 5, true, 1, 0, new([@"D:\Builds"], [".log"], ["tool.exe"]), "");
        var f = Assert.Single(Report(Clean() with { Protections = Collected<WindowsProtections>.Ok(protections) }).Findings);
        Assert.Equal(("THR-004", Severity.Low), (f.RuleId, f.Severity));
        Assert.Equal(["Folder or file excluded: D:\\Builds", "Extension excluded: .log", "Process excluded: tool.exe"], f.Evidence.Select(e => e.Summary));
    }

    [Fact]
    public void Unread_exclusions_keep_their_reason_on_a_passed_check_and_unread_preferences_do_not_run()
    {
        var protections = new WindowsProtections([], true, 5, true, 1, 0, null, ProtectionsReader.NeedsAdmin);
        // Checks[3] is THR-004, since ids run in order. Unread exclusions with the NeedsAdmin
        // reason still pass and keep that reason; once PuaProtection is null too, the check does
        // not run.
        var check = Report(Clean() with { Protections = Collected<WindowsProtections>.Ok(protections) }).Checks[3];
        Assert.Equal((CheckOutcome.Pass, ProtectionsReader.NeedsAdmin), (check.Outcome, check.Reason));
        check = Report(Clean() with { Protections = Collected<WindowsProtections>.Ok(protections with { PuaProtection = null }) }).Checks[3];
        Assert.Equal((CheckOutcome.NotRun, ProtectionsReader.NeedsAdmin), (check.Outcome, check.Reason));
    }

    [Fact]
    public void Hijack_points_accept_windows_own_values_only()
    {
        // The full path to explorer.exe in the Windows folder is accepted. The extra program after
        // userinit and the IfeoEntry for MsMpEng.exe each give a finding.
        var points = new HijackPoints(@"C:\Windows\explorer.exe", "", @"C:\Windows\system32\userinit.exe, C:\Users\Ann\a.exe", "",
            [new IfeoEntry("MsMpEng.exe", "svchost.exe")], true, "", []);
        var titles = Report(Clean() with { Hijacks = Collected<HijackPoints>.Ok(points) }).Findings.Select(f => f.Title);
        Assert.Equal(["Windows runs extra programs at sign-in", "Starting MsMpEng.exe runs another program"], titles);
    }

    [Fact]
    public void Active_detections_are_findings_and_past_ones_are_not()
    {
        // Only the active detection counts: its level 5 shows as "Severe" and makes the finding
        // Critical, while the inactive, quarantined one gives none.
        var detections = Collected<IReadOnlyList<ThreatDetection>>.Ok([
            new("Trojan:Win32/A", 5, true, Now, @"file:_C:\x.exe", "detected"),
            new("PUA:Win32/B", 1, false, Now, @"file:_C:\y.exe", "quarantined")]);
        var f = Assert.Single(Report(Clean() with { Detections = detections }).Findings);
        Assert.Equal((Severity.Critical, "Trojan:Win32/A (Severe): file:_C:\\x.exe, detected"), (f.Severity, f.Evidence[0].Summary));
    }

    [Fact]
    public void Pup_list_matches_whole_words_and_publishers_only_where_asked()
    {
        // Matching ignores case and treats a hyphen as a space, but needs whole words, so "Task
        // Toolbar" misses. Of the two publishers, only the first matches.
        Assert.Equal("Ask Toolbar", PupList.Match("ask-toolbar v2", null)?.Phrase);
        Assert.Null(PupList.Match("Task Toolbar", null));
        Assert.Equal("Mindspark", PupList.Match("New Tab", "Mindspark Interactive")?.Phrase);
        Assert.Null(PupList.Match("Helper", "Trovi Inc"));
    }
}
