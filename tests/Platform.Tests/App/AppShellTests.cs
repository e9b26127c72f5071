using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Platform.App.Services;
using Platform.App.ViewModels;
using Platform.Core.Diagnostics;
using Platform.Data;
using Platform.Security;
using Platform.Windows;

namespace Platform.Tests.App;

/// <summary>WIP_DATA_DIR is process-wide, so every App test runs in this one collection.</summary>
[CollectionDefinition("App", DisableParallelization = true)]
public sealed class AppCollection;

/// <summary>
/// The container as App.OnStartup builds it, against a temporary data folder named through WIP_DATA_DIR.
/// OnStartup itself needs a running WPF application, so its registrations are repeated here, less the
/// window. The one difference: MonitorViewModel's constructor builds WPF collection views, which cannot
/// load without the Windows desktop runtime, so it stands as an instance whose constructor never ran.
/// </summary>
public sealed class AppHost : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "platform-app-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; }

    public AppHost(bool securityEnabled = true)
    {
        Directory.CreateDirectory(Dir);
        // This must be set before anything reads AppInfo.DataDirectory, which the database path
        // below depends on.
        Environment.SetEnvironmentVariable("WIP_DATA_DIR", Dir);
        // The settings file is written before SecuritySettings.Load reads it during registration,
        // so the module's on/off state reaches the container.
        new SecuritySettings { Enabled = securityEnabled }.Save(Dir);

        var db = new Database(Path.Combine(AppInfo.DataDirectory, "history.db"));
        db.Migrate();
        var services = new ServiceCollection();
        services.AddSingleton(db);
        services.AddSingleton<HistoryStore>();
        services.AddSingleton<UninstallerStore>();
        services.AddSingleton<SharedState>();
        services.AddSingleton<SystemInventoryCollector>();
        services.AddSingleton<EventLogCollector>();
        services.AddSingleton<DeviceCollector>();
        services.AddSingleton<SecurityCollector>();
        services.AddSingleton<UpdateCollector>();
        services.AddSingleton<HealthAssessmentService>();
        services.AddSingleton<ApplicationDiscoveryService>();
        // MainViewModel is resolved only when Value is first read, so services created before the
        // shell can still hold it.
        services.AddSingleton(p => new Lazy<MainViewModel>(p.GetRequiredService<MainViewModel>));
        services.AddSingleton<OverviewViewModel>();
        services.AddSingleton<DoctorViewModel>();
        services.AddSingleton(SecuritySettings.Load(AppInfo.DataDirectory));
        services.AddSingleton<SecurityPageViewModel>();
        services.AddSingleton<SoftwareViewModel>();
        services.AddSingleton<UninstallerViewModel>();
        services.AddSingleton<DiskViewModel>();
        // Every field keeps its default value, so any member that needs constructor state cannot
        // be used in these tests.
        services.AddSingleton(_ => (MonitorViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MonitorViewModel)));
        services.AddSingleton<BrokerClient>();
        services.AddSingleton<RepairViewModel>();
        services.AddSingleton<RegistryViewModel>();
        services.AddSingleton<PerformanceViewModel>();
        services.AddSingleton<PreparationViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainViewModel>();
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A completed health scan in history, as the Doctor page stores one.</summary>
    public HealthAssessment StoreAssessment()
    {
        var ev = new Evidence(EvidenceKind.EventLog, "System", "Event 41", DateTimeOffset.UtcNow);
        Finding F(string id, Area area, Severity s) => Finding.Create(id, area, s, Certainty.Confirmed, id, "Explained.", ev);
        var a = HealthScoring.Assess(
        [
            CheckResult.FromFindings("stab.crash", Area.Stability, "Crashes", [F("S-CRIT", Area.Stability, Severity.Critical), F("S-LOW", Area.Stability, Severity.Low)]),
            CheckResult.FromFindings("sto.space", Area.Storage, "Space", [F("D-HIGH", Area.Storage, Severity.High), F("D-MED", Area.Storage, Severity.Medium)]),
            CheckResult.NotRun("sto.smart", Area.Storage, "Drive health", "Needs administrator"),
            CheckResult.Failed("hw.devices", Area.Hardware, "Devices", "WMI error"),
            CheckResult.Pass("hw.battery", Area.Hardware, "Battery"),
        ], DateTimeOffset.UtcNow.AddSeconds(-5), DateTimeOffset.UtcNow);
        var history = Get<HistoryStore>();
        // A scan only counts as a stored check once CompleteHealthScan closes it.
        history.CompleteHealthScan(history.BeginScan("Health", false, "1.0", "26100"), a);
        return a;
    }

    public void Dispose()
    {
        // Disposing the container first, then clearing the pooled SQLite connections, releases
        // history.db so the folder can be deleted.
        Services.Dispose();
        Environment.SetEnvironmentVariable("WIP_DATA_DIR", null);
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>A page that records when it is told about navigation; leaving it waits until released.</summary>
internal sealed class RecordingPage(string title, List<string> log) : PageViewModel
{
    /// <summary>
    /// OnNavigatedFromAsync returns this task, so leaving stays pending until the test calls
    /// SetResult.
    /// </summary>
    public TaskCompletionSource Leave { get; } = new();
    public override string Title => title;
    public override Task OnNavigatedToAsync() { log.Add(title + " to"); return Task.CompletedTask; }
    public override Task OnNavigatedFromAsync() { log.Add(title + " from"); return Leave.Task; }
}

[Collection("App")]
public class ShellTests
{
    [Fact]
    public void Security_page_is_left_out_when_the_module_is_off()
    {
        using var host = new AppHost(securityEnabled: false);
        var main = host.Get<MainViewModel>();
        main.Start("System Doctor");

        // 13 entries remain once the Security page is left out.
        Assert.Equal(13, main.Items.Count);
        Assert.DoesNotContain(main.Items, i => i.Page is SecurityPageViewModel);
        // Navigating to the missing page changes nothing.
        main.NavigateTo<SecurityPageViewModel>();
        Assert.IsType<DoctorViewModel>(main.Current);
    }

    [Fact]
    public void Start_picks_the_named_page_and_only_once()
    {
        using var host = new AppHost();
        var main = host.Get<MainViewModel>();

        // Lower case here shows that the title match ignores case.
        main.Start("system doctor");
        Assert.Equal("System Doctor", main.Selected.Title);
        Assert.Same(host.Get<DoctorViewModel>(), main.Current);

        // Something is selected already: a second start changes nothing.
        main.Start("Settings");
        Assert.Equal("System Doctor", main.Selected.Title);
    }

    /// <summary>The first entry is the Overview, whose first visit reads Windows (WMI, registry); a
    /// recording page stands first here so only the choice is tested.</summary>
    [Theory]
    [InlineData("No such page")]
    [InlineData("AI Assistant")] // listed, but not available
    public void Start_falls_back_to_the_first_entry(string page)
    {
        using var host = new AppHost();
        var main = host.Get<MainViewModel>();
        var log = new List<string>();
        main.Items.Insert(0, new NavItem("First", "", new RecordingPage("First", log), available: true));

        main.Start(page);

        Assert.Same(main.Items[0], main.Selected);
        // Only "First to" appears, because no page was selected before, so no page is left.
        Assert.Equal(["First to"], log);
    }

    [Fact]
    public void NavigateTo_selects_the_page_of_that_type()
    {
        using var host = new AppHost();
        var main = host.Get<MainViewModel>();
        main.Start("System Doctor");

        main.NavigateTo<HistoryViewModel>();

        Assert.Equal("Reports & History", main.Selected.Title);
        Assert.Same(host.Get<HistoryViewModel>(), main.Current);
    }

    [Fact]
    public void A_threat_check_sets_the_badge_and_the_overview_threat_tile()
    {
        using var host = new AppHost();
        var main = host.Get<MainViewModel>();
        var page = host.Get<SecurityPageViewModel>();
        var overview = host.Get<OverviewViewModel>();
        var ev = new Evidence(EvidenceKind.Registry, "Run", "entry", DateTimeOffset.UtcNow);
        ThreatScanResult Result(params (string Id, Severity Severity)[] findings) => new(new ThreatReport(DateTimeOffset.UtcNow,
            [CheckResult.FromFindings("THR-001", Area.Security, "Protection", [.. findings.Select(f => Finding.Create(f.Id, Area.Security, f.Severity, Certainty.Likely, f.Id, "", ev))])]), []);

        page.CheckCompleted(Result(("HIGH", Severity.High), ("LOW", Severity.Low), ("INFO", Severity.Info)));
        var item = main.Items.Single(i => i.Page == page);
        // The badge counts High and Low but not Info, giving 2. The overview alert counts only the
        // High finding, giving 1.
        Assert.Equal(("2", "threat findings to check"), (item.Badge, item.BadgeNoun));
        Assert.Equal(("Action needed", AreaStatus.NeedsAttention), (overview.ThreatTile, overview.ThreatStatus));
        Assert.Contains(overview.Alerts, a => a.Title == "Threat Check: 1 warning sign to check");

        // Informational findings alone clear the badge.
        page.CheckCompleted(Result(("INFO", Severity.Info)));
        Assert.Null(item.Badge);
        Assert.Equal(("Protected", AreaStatus.NoIssuesFound), (overview.ThreatTile, overview.ThreatStatus));
        Assert.DoesNotContain(overview.Alerts, a => a.Title.StartsWith("Threat Check"));
    }

    [Fact]
    public async Task The_page_being_left_is_told_first_and_the_next_one_waits_for_it()
    {
        using var host = new AppHost();
        var main = host.Get<MainViewModel>();
        var log = new List<string>();
        var a = new RecordingPage("A", log);
        var b = new RecordingPage("B", log);
        main.Items.Add(new NavItem("A", "", a, available: true));
        main.Items.Add(new NavItem("B", "", b, available: true));

        // Items[^2] is A and Items[^1] is B. Selecting B starts A's leave, which stays pending.
        main.Selected = main.Items[^2];
        main.Selected = main.Items[^1];

        // A has not finished leaving: B is neither shown nor told yet.
        Assert.Equal(["A to", "A from"], log);
        Assert.Same(a, main.Current);

        a.Leave.SetResult();
        // This polls for up to 1 s (100 × 10 ms) for B's arrival to run.
        for (int i = 0; i < 100 && log.Count < 3; i++) await Task.Delay(10);
        Assert.Equal(["A to", "A from", "B to"], log);
        Assert.Same(b, main.Current);

        // A, then C, chosen while B is still leaving: C is shown, and A does not replace it once B has left.
        var c = new RecordingPage("C", log);
        main.Items.Add(new NavItem("C", "", c, available: true));
        // Now that C is added, Items[^3] is A.
        main.Selected = main.Items[^3];
        main.Selected = main.Items[^1];
        Assert.Same(c, main.Current);
        b.Leave.SetResult();
        // A seventh entry should never arrive, so this waits the full 200 ms. That gives a stray
        // late "A to" time to show up before the assert.
        for (int i = 0; i < 20 && log.Count < 7; i++) await Task.Delay(10);
        Assert.Equal(["A to", "A from", "B to", "B from", "A from", "C to"], log);
        Assert.Same(c, main.Current);
    }
}

[Collection("App")]
public class PageTests
{
    [Fact]
    public void Doctor_loads_the_last_completed_check_from_history()
    {
        using var host = new AppHost();
        var doctor = host.Get<DoctorViewModel>();
        // With empty history there is nothing to load.
        Assert.False(doctor.TryLoadLatestFromHistory());

        var a = host.StoreAssessment();
        // A newer scan that did not complete is passed over.
        var history = host.Get<HistoryStore>();
        history.EndScan(history.BeginScan("Health", false, "1.0", "26100"), "Failed");

        var exportChecked = false;
        // The handler is attached before loading, so it sees the change that loading raises.
        doctor.ExportCommand.CanExecuteChanged += (_, _) => exportChecked = true;
        Assert.True(doctor.TryLoadLatestFromHistory());
        Assert.True(exportChecked); // the export button is enabled for the loaded check
        Assert.Equal(a.Overall, doctor.Assessment!.Overall);
        // Findings are ordered by severity across areas, highest first.
        Assert.Equal(["S-CRIT", "D-HIGH", "D-MED", "S-LOW"], doctor.Findings.Select(f => f.Finding.RuleId));
        // Checks that could not run or failed are listed apart; passes are not.
        Assert.Equal(["sto.smart", "hw.devices"], doctor.NotRunChecks.Select(c => c.CheckId));
        Assert.StartsWith("Showing the last saved check", doctor.Status);
    }

    [Fact]
    public void Overview_drills_into_a_severity_or_an_area_of_the_stored_assessment()
    {
        using var host = new AppHost();
        host.StoreAssessment();
        var doctor = host.Get<DoctorViewModel>();
        var overview = host.Get<OverviewViewModel>();
        doctor.TryLoadLatestFromHistory();

        overview.ShowSeverityCommand.Execute("Critical");
        Assert.Equal(["S-CRIT"], overview.AreaFindings.Select(f => f.Finding.RuleId));
        // The title carries the count: one Critical finding.
        Assert.Equal("Critical findings · 1", overview.DrillTitle);
        // Anything other than Critical or High lists everything below High.
        overview.ShowSeverityCommand.Execute("Other");
        // "Other" yields the Medium and Low findings but neither Critical nor High.
        Assert.Equal(["D-MED", "S-LOW"], overview.AreaFindings.Select(f => f.Finding.RuleId));

        var storage = doctor.Areas.Single(x => x.Assessment.Area == Area.Storage);
        overview.SelectAreaCommand.Execute(storage);
        Assert.Same(storage, overview.SelectedArea);
        Assert.Equal(["D-HIGH", "D-MED"], overview.AreaFindings.Select(f => f.Finding.RuleId));
        Assert.StartsWith("Storage · ", overview.DrillTitle);

        // Choosing the open area again closes the pane.
        overview.SelectAreaCommand.Execute(storage);
        Assert.Null(overview.SelectedArea);
        Assert.Null(overview.DrillTitle);
        Assert.Empty(overview.AreaFindings);
    }

    [Fact]
    public async Task Overview_does_not_start_a_second_health_run_while_one_is_going()
    {
        using var host = new AppHost();
        var doctor = host.Get<DoctorViewModel>();
        var before = doctor.Status;
        // This only sets the flag; no scan actually runs.
        doctor.IsRunning = true; // a run started on the Doctor page

        await host.Get<OverviewViewModel>().RunCheckCommand.ExecuteAsync(null);

        Assert.True(doctor.IsRunning);
        // An unchanged status shows that the Overview returned without starting a run.
        Assert.Equal(before, doctor.Status);
    }

    [Fact]
    public void Software_drops_a_toggle_change_while_a_scan_runs()
    {
        using var host = new AppHost();
        var software = host.Get<SoftwareViewModel>();
        software.IsLoading = true; // a scan is running

        software.IncludeStore = false;

        // An empty status means the toggle started no reload.
        Assert.Equal("", software.Status);
        Assert.True(software.IsLoading);
    }

    [Fact]
    public void History_verifies_the_audit_chain_and_names_the_first_changed_entry()
    {
        using var host = new AppHost();
        var history = host.Get<HistoryStore>();
        history.Audit("User", "AppStarted", new { version = "1.0" });
        var second = history.Audit("User", "ReportExported", new { Format = "Html" });
        history.Audit("User", "AppStarted", new { version = "1.0" });
        var page = host.Get<HistoryViewModel>();
        // Entries are loaded before verification; the count below depends on it.
        page.RefreshCommand.Execute(null);

        page.VerifyChainCommand.Execute(null);
        Assert.StartsWith("Audit log verified", page.ChainStatus);
        Assert.Equal(3, page.Audit.Count);

        using (var cn = host.Get<Database>().Open())
        using (var cmd = cn.CreateCommand())
        {
            // The stored JSON of the second entry is changed behind HistoryStore's back.
            // Verification must then name that entry's sequence number.
            cmd.CommandText = "UPDATE audit_log SET data_json = '{\"Format\":\"Pdf\"}' WHERE seq = $seq;";
            cmd.Parameters.AddWithValue("$seq", second.Seq);
            cmd.ExecuteNonQuery();
        }
        page.VerifyChainCommand.Execute(null);
        Assert.StartsWith($"Audit log check FAILED at entry {second.Seq}:", page.ChainStatus);
    }
}
