/*
 * Builds the dashboard's state from the Doctor view model's latest assessment, a system profile,
 * the last threat report and the uninstaller's counts, and turns them into tiles, lists and alert
 * cards. The constructor subscribes to uninstaller and shared-state changes. OnNavigatedToAsync
 * loads data once, then calls Refresh on every visit. Refresh rebuilds tiles and collections,
 * redraws the drill-down through FillAreaFindings, and calls BuildAlerts last, because BuildAlerts
 * reads counts and tile text that Refresh has just set. The drill-down pane shows either one
 * area's findings or one severity's findings, never both: SelectedArea and _drillSeverity are kept
 * mutually exclusive.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Software.Uninstaller;
using Platform.Data;
using Platform.Windows;
using Platform.Security;

namespace Platform.App.ViewModels;

public sealed partial class OverviewViewModel : PageViewModel
{
    private readonly SharedState _state;
    private readonly DoctorViewModel _doctor;
    private readonly HistoryStore _history;
    private readonly SystemInventoryCollector _inventory;
    /// <summary>
    /// Resolved only when a navigation command first reads Value, not when this view model is
    /// constructed.
    /// </summary>
    private readonly Lazy<MainViewModel> _main;
    private readonly UninstallerViewModel _uninstaller;

    /// <summary>
    /// Guards the one-time history load and inventory collection; later visits only run Refresh.
    /// </summary>
    private bool _loadedOnce;

    public override string Title => "Overview";
    public DoctorViewModel Doctor => _doctor;
    public SharedState State => _state;

    [ObservableProperty]
    private AreaStatus? _overall;
    [ObservableProperty]
    private int _criticalCount;
    [ObservableProperty]
    private int _highCount;
    [ObservableProperty]
    private int _otherCount;

    [ObservableProperty]
    private SystemProfile? _system;

    [ObservableProperty]
    private string? _systemLine;
    [ObservableProperty]
    private string? _memoryLine;
    [ObservableProperty]
    private double _memoryFraction;
    /// <summary>
    /// Memory, disk and uptime tiles keep their initial text until Refresh finds a non-null System.
    /// </summary>
    [ObservableProperty]
    private string _memoryTile = "n/a";
    [ObservableProperty]
    private string _memorySub = "";
    [ObservableProperty]
    private double _diskFraction;
    [ObservableProperty]
    private string _diskTile = "n/a";
    [ObservableProperty]
    private string _diskSub = "";
    [ObservableProperty]
    private double _coverageFraction;
    [ObservableProperty]
    private string _coverageSub = "Run a health check";
    [ObservableProperty]
    private string _uptimeTile = "n/a";
    [ObservableProperty]
    private string _cpuLine = "";
    /// <summary>
    /// Placeholder until the uninstaller raises SummaryChanged with a real count.
    /// </summary>
    [ObservableProperty]
    private string _programsTile = "…";
    [ObservableProperty]
    private string _programsSub = "Reading installed programs…";
    [ObservableProperty]
    private string _threatTile = "Not checked";
    [ObservableProperty]
    private string _threatSub = "Run a threat check (read-only)";
    /// <summary>
    /// Stays at InsufficientData until UpdateThreatTile sees a report.
    /// </summary>
    [ObservableProperty]
    private AreaStatus _threatStatus = AreaStatus.InsufficientData;

    public ObservableCollection<AreaItem> Areas { get; } = new();
    public ObservableCollection<FindingItem> TopFindings { get; } = new();
    public ObservableCollection<VolumeBar> Volumes { get; } = new();
    public ObservableCollection<ScanSummary> Recent { get; } = new();
    public ObservableCollection<string> NextActions { get; } = new();
    /// <summary>Worries as tap-to-resolve cards: a finding, then how to fix it.</summary>
    public ObservableCollection<DashboardAlert> Alerts { get; } = new();

    [ObservableProperty]
    private string? _headline = "No health check yet";
    [ObservableProperty]
    private string _subline = "Run a health check to see the state of this PC. It is read-only and takes under a minute.";
    [ObservableProperty]
    private string? _summary = "";

    public ObservableCollection<FindingItem> AreaFindings { get; } = new();

    // The two drill-downs (a health area or a severity tile) share this pane.
    [ObservableProperty]
    private AreaItem? _selectedArea;
    [ObservableProperty]
    private string? _drillTitle;
    [ObservableProperty]
    private string? _drillSub = "";
    /// <summary>
    /// The level string last passed to ShowSeverity, non-null only while a severity tile drives the
    /// drill-down, so FillAreaFindings can replay it after a refresh.
    /// </summary>
    private string? _drillSeverity;

    // Alert thresholds, one constant each so the rules read clearly.
    public const double MemoryAlertFraction = 0.85;
    /// <summary>
    /// Compared with &gt;=: a drive with 10% free (0.90 used) already raises a card.
    /// </summary>
    public const double DiskAlertFraction = 0.90;
    /// <summary>
    /// BuildAlerts compares with &gt;, so an assessment exactly seven days old does not count as
    /// stale.
    /// </summary>
    public static readonly TimeSpan StaleCheck = TimeSpan.FromDays(7);

    public OverviewViewModel(SharedState state, DoctorViewModel doctor, HistoryStore history,
        SystemInventoryCollector inventory, Lazy<MainViewModel> main, UninstallerViewModel uninstaller,
        Platform.Security.SecuritySettings security)
    {
        // This text holds until a threat report arrives, because UpdateThreatTile returns early
        // when there is none.
        if (!security.Enabled)
        {
            ThreatTile = "Off";
            ThreatSub = "Security module switched off in Settings";
        }
        _state = state;
        _doctor = doctor;
        _history = history;
        _inventory = inventory;
        _main = main;
        _uninstaller = uninstaller;

        // The inventory scan finishes after this page loaded; update then.
        _uninstaller.SummaryChanged += (_, _) =>
        {
            ProgramsTile = _uninstaller.InstalledCount.ToString();
            ProgramsSub = _uninstaller.SummaryLine;
            // Rebuilt here because the broken-uninstaller count feeds an alert card.
            BuildAlerts();
        };

        // A new health result needs the full Refresh; a new threat result changes only the threat
        // tile and the alert cards.
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SharedState.LastHealth))
            {
                Refresh();
            }
            else if (e.PropertyName == nameof(SharedState.LastThreat))
            {
                UpdateThreatTile();
                BuildAlerts();
            }
        };
    }
    public override async Task OnNavigatedToAsync()
    {
        if (!_loadedOnce)
        {
            _loadedOnce = true;
            // Not awaited; the count reaches the tiles later through SummaryChanged.
            _uninstaller.EnsureLoadedAsync(); // installed-program count is a dashboard tile
            // Lets the dashboard show the last stored assessment without running a new check.
            _doctor.TryLoadLatestFromHistory();

            var inventory = await _inventory.CollectAsync(CancellationToken.None);
            // If collection yields no profile, System keeps whatever value it had, which Refresh
            // may still fill from shared state.
            if (inventory.Value is not null)
            {
                System = inventory.Value;
            }
        }

        // Runs on every visit, so tiles track a check that finished on another page.
        Refresh();
    }

    [RelayCommand]
    private async Task RunCheckAsync()
    {
        // A run already going (started on the Doctor page) is not started a second time.
        if (_doctor.IsRunning) return;
        await _doctor.RunAsync();
        // Redraws from the Doctor's new assessment once the run completes.
        Refresh();
    }

    [RelayCommand]
    private void OpenDoctor() => _main.Value.NavigateTo<DoctorViewModel>();

    [RelayCommand]
    private void GoMonitor() => _main.Value.NavigateTo<MonitorViewModel>();

    [RelayCommand]
    private void GoDisk() => _main.Value.NavigateTo<DiskViewModel>();

    [RelayCommand]
    private void GoPerformance() => _main.Value.NavigateTo<PerformanceViewModel>();
    [RelayCommand]
    private void GoRepair() => _main.Value.NavigateTo<RepairViewModel>();

    [RelayCommand]
    private void GoHistory() => _main.Value.NavigateTo<HistoryViewModel>();
    [RelayCommand]
    private void GoSoftware() => _main.Value.NavigateTo<SoftwareViewModel>();
    [RelayCommand]
    private void GoUninstaller() => _main.Value.NavigateTo<UninstallerViewModel>();
    [RelayCommand]
    private void GoThreats()
    {
        // The Security Center module page when it exists; else Settings.
        if (_main.Value.Items.Any(i => i.Page is SecurityPageViewModel))
        {
            _main.Value.NavigateTo<SecurityPageViewModel>();
            return;
        }
        _main.Value.NavigateTo<SettingsViewModel>();
    }

    private void UpdateThreatTile()
    {
        var r = _state.LastThreat?.Report;
        // With no report, the tile keeps its initial or "Off" text.
        if (r is null) return;
        ThreatTile = r.Verdict switch
        {
            ThreatVerdict.Protected => "Protected",
            ThreatVerdict.Review => "Review",
            ThreatVerdict.AtRisk => "Action needed",
            _ => "Unknown",
        };
        ThreatStatus = r.Verdict switch
        {
            ThreatVerdict.Protected => AreaStatus.NoIssuesFound,
            ThreatVerdict.Review => AreaStatus.MinorIssues,
            ThreatVerdict.AtRisk => AreaStatus.NeedsAttention,
            _ => AreaStatus.InsufficientData,
        };
        // Relies on the Severity enum's order: High and anything above it count as serious, e.g.
        // "2 serious · 14 of 16 checks ran".
        var seriousCount = r.Findings.Count(f => f.Severity >= Platform.Core.Diagnostics.Severity.High);
        ThreatSub = $"{seriousCount} serious · {r.ChecksRan} of {r.Checks.Count} checks ran";
    }

    [RelayCommand]
    private void GoBrokenPrograms()
    {
        _main.Value.NavigateTo<UninstallerViewModel>();
        // Tab and filter are set after navigation, on the same uninstaller instance the page
        // shows.
        _uninstaller.SelectedTab = 0;
        _uninstaller.Filter = ProgramFilter.Broken;
    }

    /// <summary>The severity tiles under the health rings are buttons: clicking
    /// one lists its findings here, in place, where the areas drill-down already lives.</summary>
    [RelayCommand]
    private void ShowSeverity(string? level)
    {
        // Clearing the area first keeps the pane in severity mode only.
        SelectedArea = null;
        _drillSeverity = level;
        AreaFindings.Clear();
        // Any level other than "Critical" or "High", null included, matches everything below High.
        Func<Severity, bool> match = level switch
        {
            "Critical" => s => s == Severity.Critical,
            "High" => s => s == Severity.High,
            _ => s => s < Severity.High,
        };
        // Reads the Doctor's finding items, the same source TopFindings and the area drill-down
        // use.
        foreach (var fi in _doctor.Findings.Where(f => match(f.Severity)))
        {
            AreaFindings.Add(fi);
        }
        var title = level switch { "Critical" => "Critical findings", "High" => "Important findings", _ => "Other findings" };
        DrillTitle = $"{title} · {AreaFindings.Count}";
        DrillSub = _doctor.Assessment is null
            ? "Run a health check to see findings."
            : "From the last health check. Each finding shows its evidence and how certain it is.";
    }

    /// <summary>Clicking an area reveals the findings behind it, in place: no
    /// switching to another page and losing the list.</summary>
    [RelayCommand]
    private void SelectArea(AreaItem? area)
    {
        _drillSeverity = null;
        // Clicking the selected area's card again closes it: matching assessments set SelectedArea
        // to null, and FillAreaFindings then clears the list.
        SelectedArea = SelectedArea?.Assessment == area?.Assessment ? null : area;
        FillAreaFindings();
    }

    [RelayCommand]
    private void CloseArea()
    {
        SelectedArea = null;
        _drillSeverity = null;
        DrillTitle = null;
        AreaFindings.Clear();
    }

    /// <summary>The drill-down only ever shows one kind of findings: the
    /// selected area's, or a severity tile's. Filter the latest assessment.</summary>
    private void FillAreaFindings()
    {
        if (SelectedArea is null)
        {
            if (_drillSeverity is not null)
            {
                // ShowSeverity sets SelectedArea to null and reuses the same level, so this
                // refreshes the severity list rather than switching modes.
                ShowSeverity(_drillSeverity);
                return;
            }
            AreaFindings.Clear();
            DrillTitle = null;
            return;
        }
        AreaFindings.Clear();
        DrillTitle = $"{SelectedArea.Name} · {SelectedArea.StatusText}";
        DrillSub = SelectedArea.Coverage;
        // Matches on the assessment's area value, so the selection still works after Refresh
        // rebuilds the card objects.
        foreach (var fi in _doctor.Findings.Where(f => f.Finding.Area == SelectedArea.Assessment.Area))
        {
            AreaFindings.Add(fi);
        }
    }

    private void Refresh()
    {
        // A profile carried by the last health result replaces the one from inventory collection.
        if (_state.LastHealth?.System is { } sys) System = sys;

        var assessment = _doctor.Assessment;
        if (System is { } s)
        {
            // Trim only removes spaces at the ends when the outer fields are empty; gaps between
            // empty inner fields remain.
            SystemLine = $"{s.OsCaption} {s.DisplayVersion} · build {s.Build} · {s.Architecture} · {s.Manufacturer} {s.Model}".Trim();
            // Uptime reads as whole days and the hour part, e.g. 2 days 5 hours 30 minutes gives
            // "up 2 d 5 h".
            MemoryLine = $"{s.CpuName} · {Format.Bytes(s.TotalMemoryBytes)} memory ({Format.Percent(s.MemoryUsedFraction)} in use now) · up {(int)s.Uptime.TotalDays} d {s.Uptime.Hours} h";
            MemoryFraction = s.MemoryUsedFraction;
            MemoryTile = Format.Percent(s.MemoryUsedFraction);
            MemorySub = Format.Bytes(s.TotalMemoryBytes - s.AvailableMemoryBytes) + " of " + Format.Bytes(s.TotalMemoryBytes) + " in use";
            // Under one day, hours and minutes are shown instead, e.g. 5 h 12 m.
            UptimeTile = s.Uptime.TotalDays >= 1 ? $"{(int)s.Uptime.TotalDays} d {s.Uptime.Hours} h" : $"{s.Uptime.Hours} h {s.Uptime.Minutes} m";
            CpuLine = s.CpuName;

            // Compares the root with the trailing backslash removed against the SystemDrive
            // variable, e.g. "C:\" against "C:", case-insensitively. Otherwise it falls back to
            // the first volume with a size. If no volume qualifies, the disk tile keeps its
            // previous text.
            var system = s.Volumes.FirstOrDefault(v => v.TotalBytes > 0
                && string.Equals(v.RootPath.TrimEnd('\\'), Environment.GetEnvironmentVariable("SystemDrive"), StringComparison.OrdinalIgnoreCase))
                ?? s.Volumes.FirstOrDefault(v => v.TotalBytes != 0);
            if (system is { } v)
            {
                // Used fraction is the complement of free: 0.25 free shows as 75% used.
                DiskFraction = 1 - v.FreeFraction;
                DiskTile = Format.Percent(1 - v.FreeFraction);
                DiskSub = $"{v.RootPath} {Format.Bytes(v.FreeBytes)} free of {Format.Bytes(v.TotalBytes)}";
            }
            Volumes.Clear();
            foreach (var vol in s.Volumes.Where(v => v.TotalBytes != 0))
            {
                Volumes.Add(new VolumeBar(
                    (vol.RootPath + " " + vol.Label).Trim(),
                    Format.Bytes(vol.FreeBytes) + " free of " + Format.Bytes(vol.TotalBytes),
                    1 - vol.FreeFraction,
                    vol.FreeFraction < 0.10));
            }
        }

        Areas.Clear();
        TopFindings.Clear();
        NextActions.Clear();
        // Taken before Areas is cleared so the open area can be restored on the new card objects.
        var keepArea = SelectedArea?.Assessment.Area;
        if (assessment is not null)
        {
            Overall = assessment.Overall;
            // Guards against zero applicable checks; 12 of 16 gives 0.75.
            CoverageFraction = assessment.ChecksApplicable == 0 ? 0 : (double)assessment.ChecksRan / assessment.ChecksApplicable;
            CoverageSub = $"{assessment.ChecksRan} of {assessment.ChecksApplicable} checks ran";
            Headline = HealthScoring.Describe(assessment.Overall);
            Subline = $"Last checked {assessment.FinishedAt.LocalDateTime:g} · {assessment.ChecksRan} of {assessment.ChecksApplicable} applicable checks ran";

            // Count from the findings shown, so the tiles track what is on screen.
            var shown = assessment.AllFindings.ToList();
            CriticalCount = shown.Count(f => f.Severity == Severity.Critical);
            HighCount = shown.Count(f => f.Severity == Severity.High);
            // The remainder covers every other severity: 10 findings with 1 critical and 3 high
            // leave 6 others.
            OtherCount = shown.Count - CriticalCount - HighCount;

            // Cards come from the Doctor, so without an assessment Areas stays empty.
            foreach (var a in _doctor.Areas)
            {
                Areas.Add(a);
            }
            // The same-named card objects are re-created here, so carry the
            // selection across instead of silently collapsing the drill-down.
            SelectedArea = keepArea is null ? null : Areas.FirstOrDefault(x => x.Assessment.Area == keepArea);
            // The first five of the Doctor's findings, in the order the Doctor holds them.
            foreach (var f in _doctor.Findings.Take(5))
            {
                TopFindings.Add(f);
            }

            // The next actions this device's findings point at, most severe first.
            foreach (var id in shown.OrderByDescending(f => f.Severity)
                .SelectMany(f => f.RecommendedActions).Distinct().Take(4))
            {
                // Duplicate action ids across findings are removed before Take(4), so at most four
                // labels appear, plus the note below.
                NextActions.Add(ActionCatalog.Describe(id).Label);
            }
            if (assessment.Overall == AreaStatus.InsufficientData)
            {
                // Added after the four actions, so the list can hold five entries.
                NextActions.Add("Some checks could not run. See System Doctor for the reasons.");
            }
        }

        // Runs after Areas and SelectedArea are restored, so the open drill-down shows the new
        // assessment's findings.
        FillAreaFindings();

        Recent.Clear();
        // The five most recent stored scans, as the history store lists them.
        foreach (var scan in _history.ListScans(5))
        {
            Recent.Add(scan);
        }

        // Must come last: it reads CriticalCount, HighCount, Areas, DiskTile and UptimeTile set
        // above.
        BuildAlerts();
    }

    /// <summary>Turn the assessment into alert cards, each with a one-click path
    /// to act. Counted from the findings, not pre-baked text.</summary>
    private void BuildAlerts()
    {
        // Cards are rebuilt from scratch on each call, in a fixed order: assessment cards,
        // staleness, threat, broken uninstallers, memory, then one card per full drive.
        Alerts.Clear();
        var assessment = _doctor.Assessment;
        var summary = new List<string>();

        if (assessment is null)
        {
            Alerts.Add(new DashboardAlert("Info", "No health check has run on this PC yet",
                "The check is read-only and takes under a minute.",
                "Run health check", RunCheckCommand));
        }
        else
        {
            var findings = assessment.AllFindings.ToList();
            // Critical comes before High, so a critical card always precedes the important one;
            // each severity yields at most one card.
            foreach (var (sev, word, level) in new[] { (Severity.Critical, "critical", "Critical"), (Severity.High, "important", "Warning") })
            {
                var list = findings.Where(f => f.Severity == sev).ToList();
                if (list.Count == 0) continue;
                // Example: three High findings in Storage, Storage and Network give "3 important
                // findings to check" and "<first title> and 2 more · Storage, Network".
                var areas = string.Join(", ", list.Select(f => f.Area.ToString()).Distinct());
                var first = list[0].Title;
                Alerts.Add(new DashboardAlert(level, $"{list.Count} {word} finding{(list.Count == 1 ? "" : "s")} to check",
                    first + (list.Count > 1 ? $" and {list.Count - 1} more" : "") + " · " + areas,
                    "Review", new RelayCommand(() => ShowSeverity(sev == Severity.Critical ? "Critical" : "High"))));
            }

            // Days are truncated: an age of 9 days 20 hours reads as "9 days old".
            var age = DateTimeOffset.Now - assessment.FinishedAt;
            if (age > StaleCheck)
            {
                Alerts.Add(new DashboardAlert("Info", $"The last health check is {(int)age.TotalDays} days old",
                    "Results may no longer match this PC.", "Run again", RunCheckCommand));
            }

            // Counts areas whose status lies from NeedsAttention up to, but not including,
            // InsufficientData, relying on the AreaStatus enum's order.
            var checkedAreas = Areas.Count(x => x is { Status: >= AreaStatus.NeedsAttention and < AreaStatus.InsufficientData });
            // Uses the counts from the last Refresh, so calls from the event handlers reuse those
            // values rather than recounting.
            summary.Add(CriticalCount + HighCount == 0
                ? $"No critical or important findings from {assessment.ChecksRan} of {assessment.ChecksApplicable} checks."
                : $"{CriticalCount} critical and {HighCount} important finding(s) across {checkedAreas} area(s) need a look.");
        }

        // Threat Check.
        var threat = _state.LastThreat?.Report;
        // Only an AtRisk verdict adds a card; Protected and Review only change the tile.
        if (threat is not null && threat.Verdict == ThreatVerdict.AtRisk)
        {
            var serious = threat.Findings.Where(f => f.Severity >= Severity.High)
                .OrderByDescending(f => f.Severity).ToList();
            // The card's level becomes Critical if any serious sign is critical, and Warning
            // otherwise.
            Alerts.Add(new DashboardAlert(serious.Any(f => f.Severity == Severity.Critical) ? "Critical" : "Warning",
                $"Threat Check: {serious.Count} warning sign{(serious.Count == 1 ? "" : "s")} to check",
                $"{serious[0].Title}{(serious.Count > 1 ? $" and {serious.Count - 1} more" : "")}. Read-only check of Windows Security and common warning signs; nothing was removed.",
                "Open Threat Check", GoThreatsCommand));
        }

        // Broken uninstallers: a program whose removal will fail.
        if (_uninstaller.BrokenCount > 0)
        {
            // Wording follows the count: 1 gives "1 program has", 3 gives "3 programs have".
            Alerts.Add(new DashboardAlert("Warning",
                $"{_uninstaller.BrokenCount} program{(_uninstaller.BrokenCount == 1 ? " has" : "s have")} a broken uninstaller",
                "The uninstall command is missing, unsafe or points at a file that is gone. Review them in the Uninstaller.",
                "Review programs", GoBrokenProgramsCommand));
        }

        // Live values, independent of the assessment.
        if (System is { } s)
        {
            // Reads the profile's stored value, refreshed only when System is replaced.
            if (s.MemoryUsedFraction >= MemoryAlertFraction)
            {
                Alerts.Add(new DashboardAlert("Warning", $"Memory is {Format.Percent(s.MemoryUsedFraction)} in use",
                    "Programs may slow down. See which programs use the most memory.", "Open Live Monitor", GoMonitorCommand));
            }
            // Every volume with a size is checked, not only the system drive.
            foreach (var v in s.Volumes.Where(v => v.TotalBytes > 0 && 1 - v.FreeFraction >= DiskAlertFraction))
            {
                Alerts.Add(new DashboardAlert("Warning", $"Drive {v.RootPath} is {Format.Percent(1 - v.FreeFraction)} full",
                    Format.Bytes(v.FreeBytes) + " free of " + Format.Bytes(v.TotalBytes) + ". See where the space goes.", "Open Disk Intelligence", GoDiskCommand));
            }
            // Reuses the tile strings, so an unset disk or uptime tile appears as "n/a".
            summary.Add($"Memory {Format.Percent(s.MemoryUsedFraction)} in use, system drive {DiskTile} used, up {UptimeTile}.");
            var low = s.Volumes.Count(v => v.TotalBytes > 0 && v.FreeFraction < 0.10);
            if (low > 0) summary.Add($"{low} drive(s) are low on space.");
        }

        // The summary is empty when there is neither an assessment nor a system profile.
        Summary = string.Join(" ", summary);
    }
}
