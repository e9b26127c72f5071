/*
 * DoctorViewModel drives a read-only health check page. RunAsync opens a history scan record and
 * runs the assessment, reporting progress into Status. It then stores the result in history and in
 * SharedState, and Show rebuilds the Areas, Findings and NotRunChecks collections the page binds
 * to. Show is also called from OnNavigatedToAsync and TryLoadLatestFromHistory, so an earlier
 * result can appear without a new run. FindingItem and AreaItem wrap assessment records with
 * display text, and each finding gets quick-action buttons built from ActionCatalog. IsRunning and
 * Assessment decide whether the run, cancel and export commands are enabled.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Security.Principal;
using Platform.App.Services;
using Platform.Core.Diagnostics;
using Platform.Data;
using Platform.Reports;
using Platform.Windows;

namespace Platform.App.ViewModels;

/// <summary>One quick action button under a finding.</summary>
public sealed record ActionButton(string Id, string Label, string Description, IRelayCommand Command);

/// <summary>
/// Wraps one Finding for display, forwarding its fields and holding the action buttons built for
/// it; Meta joins area, certainty and rule id with a middle dot.
/// </summary>
public sealed class FindingItem
{
    public FindingItem(Finding f, IReadOnlyList<ActionButton> actions)
    {
        Finding = f;
        Actions = actions;
    }

    public Finding Finding { get; }
    public Severity Severity => Finding.Severity;
    public string Title => Finding.Title;
    public string Explanation => Finding.Explanation;
    public string Meta => $"{Finding.Area} · {Finding.Certainty} · {Finding.RuleId}";
    public IReadOnlyList<Evidence> Evidence => Finding.Evidence;

    /// <summary>
    /// Any certainty other than Confirmed or Likely falls through to the Hypothesis text.
    /// </summary>
    public string CertaintyText => Finding.Certainty switch
    {
        Certainty.Confirmed => "Confirmed: observed directly",
        Certainty.Likely => "Likely: strong evidence, not conclusive",
        _ => "Hypothesis: weak evidence",
    };

    public IReadOnlyList<ActionButton> Actions { get; }
}

/// <summary>
/// Display wrapper for one area's assessment; with 7 checks ran and 9 applicable, Coverage reads "7
/// of 9 checks ran".
/// </summary>
public sealed record AreaItem(AreaAssessment Assessment)
{
    public string Name => Assessment.Area.ToString();
    public AreaStatus Status => Assessment.Status;
    public string StatusText => HealthScoring.Describe(Assessment.Status);
    public string Coverage => $"{Assessment.ChecksRan} of {Assessment.ChecksApplicable} checks ran";
    public int FindingCount => Assessment.Findings.Count;
}

public sealed partial class DoctorViewModel : PageViewModel
{
    private readonly HealthAssessmentService _health;
    private readonly HistoryStore _history;
    private readonly SharedState _state;
    private readonly Lazy<MainViewModel> _main;
    /// <summary>
    /// Set only while RunAsync is running; Cancel signals it, and RunAsync disposes and clears it
    /// in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DoctorViewModel(HealthAssessmentService health, HistoryStore history, SharedState state, Lazy<MainViewModel> main)
    {
        _health = health;
        _history = history;
        _state = state;
        _main = main;
    }

    public override string Title => "System Doctor";

    public SharedState State => _state;

    /// <summary>
    /// Changing IsRunning re-queries run, cancel and export, so the buttons enable and disable
    /// along with the scan.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(CancelCommand), nameof(ExportCommand))]
    private bool _isRunning;

    [ObservableProperty]
    private string _status = "Not run yet. The check is read-only and changes nothing on this PC.";

    /// <summary>
    /// Export becomes possible only once an assessment is shown and no scan is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private HealthAssessment? _assessment;

    [ObservableProperty]
    private string? _overallText;

    [ObservableProperty]
    private string? _indexText;

    public ObservableCollection<AreaItem> Areas { get; } = new();
    public ObservableCollection<FindingItem> Findings { get; } = new();
    public ObservableCollection<CheckResult> NotRunChecks { get; } = new();

    /// <summary>
    /// Restores the last result from shared state on a return visit, but only while this page shows
    /// nothing, so a displayed assessment is never replaced here.
    /// </summary>
    public override Task OnNavigatedToAsync()
    {
        if (Assessment is null && _state.LastHealth is { } last)
            Show(last.Assessment);
        return Task.CompletedTask;
    }

    private bool CanRun() => !IsRunning;

    [RelayCommand(CanExecute = nameof(CanRun))]
    public async Task RunAsync()
    {
        // Set first so the Run button disables at once, which blocks a second overlapping run.
        IsRunning = true;
        _cts = new CancellationTokenSource();
        // Stays null if something throws before BeginScan returns, and then the catch blocks write
        // nothing to history.
        string? scanId = null;
        try
        {
            bool elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            scanId = _history.BeginScan("Health", elevated, AppInfo.Version, Environment.OSVersion.Version.ToString());
            _history.Audit("User", "HealthScanStarted", new { ScanId = scanId, ReadOnly = true });

            // A Progress created on the UI thread posts each message back to that thread's
            // context, so the assessment can update Status while it works.
            var progress = new Progress<string>(s => Status = s);
            HealthScanResult result = await _health.AssessAsync(progress, _cts.Token);

            // The result is saved to history before shared state and the view change, so an
            // exception while saving goes to the catch below and leaves the previous result on
            // screen.
            _history.CompleteHealthScan(scanId, result.Assessment);
            // Volume data is recorded only when the result carries system information.
            if (result.System is { } sys)
                _history.RecordVolumes(sys.Volumes);
            _history.Audit("User", "HealthScanCompleted", new
            {
                ScanId = scanId,
                result.Assessment.Overall,
                Findings = result.Assessment.AllFindings.Count(),
            });

            // Other pages and later visits read the result from shared state, and the scan id is
            // kept alongside it.
            _state.LastHealth = result;
            _state.LastHealthScanId = scanId;
            Show(result.Assessment);
            // A scan that started at 10:00:00.00 and finished at 10:00:12.34 shows "in 12.3 s".
            Status = $"Completed {result.Assessment.FinishedAt:HH:mm:ss} in {(result.Assessment.FinishedAt - result.Assessment.StartedAt).TotalSeconds:0.0} s. Read-only: nothing was changed.";
        }
        catch (OperationCanceledException)
        {
            if (scanId is not null)
            {
                _history.EndScan(scanId, "Cancelled");
                _history.Audit("User", "HealthScanCancelled", new { ScanId = scanId });
            }
            Status = "Cancelled. No results were saved for this run.";
        }
        catch (Exception ex)
        {
            if (scanId is not null)
            {
                _history.EndScan(scanId, "Failed");
                _history.Audit("User", "HealthScanFailed", new { ScanId = scanId, ex.Message });
            }
            Status = $"The check failed: {ex.Message}";
        }
        finally
        {
            // Runs on every path, so Run and Export are enabled again after success, cancellation
            // or failure.
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    private bool CanCancel() => IsRunning;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Replaces everything on the page with one assessment; each collection is cleared first so
    /// nothing from an earlier result remains.
    /// </summary>
    public void Show(HealthAssessment a)
    {
        Assessment = a;
        OverallText = HealthScoring.Describe(a.Overall);
        // A null Index gets the fixed explanation text instead of a number.
        IndexText = a.Index is { } idx
            ? $"Index {idx}/100 = 100 − (Critical 25, High 10, Medium 3, Low 1 per rule)"
            : "No index: fewer than 80% of applicable checks ran.";

        Areas.Clear();
        // Areas are sorted by HealthScoring.Rank of their status, highest first; findings below
        // are sorted by severity, highest enum value first.
        foreach (AreaAssessment x in a.Areas.OrderByDescending(x => HealthScoring.Rank(x.Status)))
            Areas.Add(new AreaItem(x));

        Findings.Clear();
        foreach (Finding f in a.AllFindings.OrderByDescending(f => f.Severity))
            Findings.Add(new FindingItem(f, BuildActions(f)));

        NotRunChecks.Clear();
        // Only NotRun and Failed outcomes count as not run. Other outcomes stay off
        // this list.
        foreach (CheckResult c in a.Checks.Where(c => c.Outcome is CheckOutcome.NotRun or CheckOutcome.Failed))
            NotRunChecks.Add(c);
    }

    /// <summary>
    /// Builds buttons only for recommended ids found in ActionCatalog.All, keeping their order; an
    /// id listed twice gets two buttons. Each command calls RunAction with its own id, and a
    /// RESTART button's command can never execute.
    /// </summary>
    private IReadOnlyList<ActionButton> BuildActions(Finding f)
    {
        var list = new List<ActionButton>();
        foreach (string id in f.RecommendedActions)
        {
            // Quick buttons only for actions that have a real home in the app. Informational ids stay text.
            if (!ActionCatalog.All.ContainsKey(id)) continue;
            ActionInfo info = ActionCatalog.Describe(id);
            list.Add(new ActionButton(id, info.Label, info.Description, new RelayCommand(() => RunAction(id), () => id is not "RESTART")));
        }
        return list;
    }

    /// <summary>
    /// Sends an action id to an app page, a Windows settings URI or a management console. The audit
    /// entry is written after the switch even for ids that match no case, and any exception,
    /// including one from the audit, is shown in a warning box.
    /// </summary>
    private void RunAction(string id)
    {
        try
        {
            switch (id)
            {
                case "OPEN_DISK_INTELLIGENCE": _main.Value.NavigateTo<DiskViewModel>(); break;
                case "OPEN_SOFTWARE_MANAGER": _main.Value.NavigateTo<SoftwareViewModel>(); break;
                case "OPEN_WINDOWS_SECURITY": SafeLauncher.OpenUri("windowsdefender:"); break;
                case "OPEN_WINDOWS_UPDATE": SafeLauncher.OpenUri("ms-settings:windowsupdate"); break;
                case "BACKUP_DATA": SafeLauncher.OpenUri("ms-settings:backup"); break;
                case "OPEN_DEVICE_MANAGER": SafeLauncher.OpenConsole("devmgmt.msc"); break;
                case "REVIEW_EVENTS": SafeLauncher.OpenConsole("eventvwr.msc"); break;
                default:
                    // No safe action exists for this id; it stays in the finding's text.
                    break;
            }
            _history.Audit("User", "ActionInvoked", new { ActionId = id });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private bool CanExport() => !IsRunning && Assessment is not null;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync(string format)
    {
        // The command parameter must name a ReportFormat, ignoring case; an unknown name makes
        // Enum.Parse throw before any dialog opens.
        var fmt = Enum.Parse<ReportFormat>(format, ignoreCase: true);
        if (fmt == ReportFormat.Pdf && !ReportExporter.PdfAvailable())
        {
            // PDF needs the WebView2 runtime; when it is missing, explain it and keep the HTML path.
            System.Windows.MessageBox.Show(
                "PDF export needs the Microsoft Edge WebView2 Runtime, which is not installed on this PC. Export HTML instead.",
                Title);
            return;
        }
        // The extension is the lowercased format name; Pdf gives "pdf" and the filter "Pdf
        // (*.pdf)|*.pdf".
        string ext = fmt.ToString().ToLowerInvariant();
        var dlg = new SaveFileDialog
        {
            FileName = $"Health report {Environment.MachineName} {DateTime.Now:yyyy-MM-dd HHmm}.{ext}",
            Filter = $"{fmt} (*.{ext})|*.{ext}",
        };
        // Closing the dialog without saving returns with nothing written or audited.
        if (dlg.ShowDialog() != true) return;

        // System and software data come from shared state and may be null, for example when the
        // shown assessment was loaded from history.
        var doc = new ReportDocument(
            "Health report: " + Environment.MachineName,
            AppInfo.ProductName, AppInfo.Version, DateTimeOffset.Now,
            _state.LastHealth?.System, Assessment, _state.LastSoftware?.Apps,
            new[] { "This report was produced by read-only checks. Findings marked Likely or Hypothesis are not confirmed causes." });
        try
        {
            await ReportExporter.ExportAsync(doc, fmt, dlg.FileName);
            // Only the file name, without its folder, goes into the audit record.
            _history.Audit("User", "ReportExported", new { Format = fmt, File = Path.GetFileName(dlg.FileName) });
            Status = $"Report saved: {dlg.FileName}";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not save the report: {ex.Message}", Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>Show the most recent completed scan from the library, for the first visit.</summary>
    public bool TryLoadLatestFromHistory()
    {
        // Searches only the 20 scans ListScans returns and takes the first completed health scan
        // among them; false is returned if there is none, if it has no stored summary, or if the
        // JSON gives null.
        ScanSummary? last = _history.ListScans(20).FirstOrDefault(s => s.Kind == "Health" && s.Status == "Completed");
        if (last is null) return false;
        var json = _history.GetSummaryJson(last.Id);
        if (json is null) return false;
        try
        {
            // Only JsonException is caught here; any other exception from deserializing or from
            // Show propagates to the caller.
            var assessment = System.Text.Json.JsonSerializer.Deserialize<HealthAssessment>(json, Json.Options);
            if (assessment is null) return false;
            Show(assessment);
            Status = $"Showing the last saved check from {assessment.FinishedAt.LocalDateTime:g}. Run again for current data.";
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
