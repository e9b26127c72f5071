/*
 * Runs a readiness assessment for the chosen preparation profile and can export the last result as
 * a report file. RunAsync collects system, update, security and device data in parallel, then
 * reads startup entries and boot timing. It adds the health and software results that other pages
 * left in SharedState, evaluates the profile, and fills Criteria and Verdict. ExportAsync depends
 * on the _report and _facts that RunAsync stores, so a run must finish before an export can write
 * anything.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Core.Inventory;
using Platform.Core.Preparation;
using Platform.Data;
using Platform.Reports;
using Platform.Windows;

namespace Platform.App.ViewModels;

public sealed partial class PreparationViewModel : PageViewModel
{
    private readonly SharedState _state;
    private readonly SystemInventoryCollector _inventory;
    private readonly UpdateCollector _updates;
    private readonly SecurityCollector _security;
    private readonly DeviceCollector _devices;
    private readonly HistoryStore _history;

    /// <summary>
    /// Changing the profile makes RunCommand re-check CanRun.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private PreparationProfile _selectedProfile;

    [ObservableProperty] private string _verdict;

    [ObservableProperty] private string _status;

    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Only RunAsync sets these. While _report is null, ExportAsync refuses to export.
    /// </summary>
    private ReadinessReport _report;
    private ReadinessFacts _facts;

    public PreparationViewModel(SharedState state, SystemInventoryCollector inventory, UpdateCollector updates,
        SecurityCollector security, DeviceCollector devices, HistoryStore history)
    {
        _state = state;
        _inventory = inventory;
        _updates = updates;
        _security = security;
        _devices = devices;
        _history = history;
        Criteria = new ObservableCollection<Criterion>();
        // The first profile is preselected, so this fails if Readiness.Profiles is empty.
        _selectedProfile = Readiness.Profiles[0];
        _status = "Choose a profile and run it. Assessments only read; no preparation step changes the PC.";
    }

    public override string Title => "Windows Preparation Studio";
    public IReadOnlyList<PreparationProfile> Profiles => Readiness.Profiles;
    public ObservableCollection<Criterion> Criteria { get; }

    private bool CanRun() => SelectedProfile is not null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        // IsBusy is raised before the first await and cleared in finally, so a failed run still
        // allows another run.
        IsBusy = true;
        Status = "Collecting…";
        try
        {
            // Collect what the profile needs — all of it, in parallel, since profiles span the board.
            var sysT = _inventory.CollectAsync(CancellationToken.None);
            var updT = _updates.CollectAsync(CancellationToken.None);
            var secT = _security.CollectAsync(CancellationToken.None);
            var devT = _devices.CollectAsync(CancellationToken.None);
            // WhenAll rethrows a collector fault into the catch below. Once it returns, every task
            // has completed, so the later .Result reads do not block.
            await Task.WhenAll(sysT, updT, secT, devT);
            var startup = await new StartupInventory(new SignatureVerifier()).ReadAsync(CancellationToken.None);
            // Only the newest boot record is asked for. When there is none, FirstOrDefault yields
            // null and the boot time passed on is null.
            var (boots, _) = BootPerformance.Read(1);

            // Health and software come from other pages via SharedState and are null until those
            // pages have run. The status tip below covers the health case.
            _facts = new ReadinessFacts(
                sysT.Result.Value, _state.LastHealth?.Assessment, updT.Result.Value, secT.Result.Value,
                devT.Result.Value, _state.LastSoftware?.Apps.Count, startup.Count(s => s.Enabled),
                boots.FirstOrDefault()?.BootSeconds, DateTimeOffset.Now);

            _report = Readiness.Evaluate(SelectedProfile, _facts);
            // Clearing before refilling means the bound list shows only this report's criteria and
            // none from an earlier profile.
            Criteria.Clear();
            foreach (var criterion in _report.Criteria) Criteria.Add(criterion);
            Verdict = _report.Verdict;
            Status = _state.LastHealth is null
                ? "Done. Tip: run System Doctor first so health-based criteria can be checked."
                : "Done.";
            // This runs after Verdict is assigned, so the audit entry records the new verdict.
            _history.Audit("User", "ReadinessAssessed", new { Profile = SelectedProfile.Id, Verdict });
        }
        catch (Exception exception)
        {
            Status = "Assessment failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportAsync(string format)
    {
        if (_report is null)
        {
            Status = "Run a profile first.";
            return;
        }
        // The format argument must name a ReportFormat member, matched ignoring case. The
        // lowercased member name serves as both file extension and filter pattern.
        var fmt = Enum.Parse<ReportFormat>(format, true);
        var extension = fmt.ToString().ToLowerInvariant();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{_report.Profile.Title} {Environment.MachineName} {DateTime.Now:yyyy-MM-dd HHmm}.{extension}",
            Filter = $"{fmt} (*.{extension})|*.{extension}"
        };
        // ShowDialog returns a nullable bool, and a cancelled or closed dialog exits without a
        // status change.
        if (dialog.ShowDialog() != true) return;

        // The text body is a profile line, then a verdict line, then one "[Result] Title: Detail"
        // line per criterion.
        var lines = new List<string> { $"Profile: {_report.Profile.Title}. {_report.Profile.Purpose}", $"Verdict: {_report.Verdict}" };
        lines.AddRange(_report.Criteria.Select(c => $"[{c.Result}] {c.Title}: {c.Detail}"));
        // Health and software are read from SharedState now, not captured at run time, so they may
        // be newer than the assessed facts.
        var document = new ReportDocument($"Readiness report: {_report.Profile.Title}", AppInfo.ProductName, AppInfo.Version,
            DateTimeOffset.Now, _facts?.System, _state.LastHealth?.Assessment, _state.LastSoftware?.Apps, lines);
        try
        {
            await ReportExporter.ExportAsync(document, fmt, dialog.FileName);
            Status = "Saved " + dialog.FileName;
            // The export is audited only after the file is written. A failure only sets the status
            // text.
            _history.Audit("User", "ReadinessExported", new { Format = fmt });
        }
        catch (Exception exception) { Status = "Could not save: " + exception.Message; }
    }
}
