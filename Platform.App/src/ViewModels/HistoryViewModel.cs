using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Core.Diagnostics;
using Platform.Data;
using Platform.Reports;

namespace Platform.App.ViewModels;

/// <summary>Past analyses and the audit log, listed from the local database. Opening a finished Health
/// scan rebuilds its report from the summary saved with it, renders it as one HTML document and opens
/// it in the default browser.</summary>
public sealed partial class HistoryViewModel : PageViewModel
{
    private readonly HistoryStore _history;

    /// <summary>The scan selected in the list.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenReportCommand))]
    private ScanSummary _selected;

    [ObservableProperty] private string _chainStatus;

    /// <param name="history">The local history database.</param>
    public HistoryViewModel(HistoryStore history)
    {
        _history = history;
        Scans = new ObservableCollection<ScanSummary>();
        Audit = new ObservableCollection<AuditEntry>();
    }

    public override string Title => "Reports & History";

    /// <summary>Recorded analyses, newest first.</summary>
    public ObservableCollection<ScanSummary> Scans { get; }

    /// <summary>The audit log, newest first (repairs, cleanups, optimizations).</summary>
    public ObservableCollection<AuditEntry> Audit { get; }

    /// <inheritdoc />
    public override Task OnNavigatedToAsync()
    {
        Refresh();
        return Task.CompletedTask;
    }

    /// <summary>Reloads both lists from the store (cheap: bounded queries, capped depth).</summary>
    [RelayCommand]
    private void Refresh()
    {
        // Both lists are cleared before they are refilled, so a refresh never shows an entry
        // twice.
        Scans.Clear();
        // At most 200 scans and 300 audit entries are loaded, which keeps a refresh bounded
        // however long the history grows.
        foreach (var scan in _history.ListScans(200))
            Scans.Add(scan);

        Audit.Clear();
        foreach (var entry in _history.ReadAudit(300))
            Audit.Add(entry);
    }

    [RelayCommand]
    private void VerifyChain()
    {
        var brokenAt = _history.VerifyAuditChain();
        // A null result means the whole chain checked out; any other value names the first entry
        // whose link does not match.
        ChainStatus = brokenAt is null
            ? $"Audit log verified: all {Audit.Count:N0}+ entries link correctly (SHA-256 chain)."
            : $"Audit log check FAILED at entry {brokenAt}: an entry was changed or removed after it was written.";
    }

    private bool CanOpen()
    {
        // Only a finished Health scan has a saved summary that deserializes into a health
        // assessment, so every other kind or status leaves the command disabled.
        return Selected is { Kind: "Health", Status: "Completed" };
    }

    /// <summary>Rebuilds the selected Health scan's report from the summary JSON saved at scan time,
    /// writes it as HTML to the local reports folder and opens it. The host's details are not stored
    /// with the scan, so the rebuilt report is labelled accordingly.</summary>
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void OpenReport()
    {
        var summaryJson = _history.GetSummaryJson(Selected.Id);
        if (summaryJson is null)
            return;

        try
        {
            // The summary JSON is turned back into the assessment with the same shared options
            // used elsewhere; a shape or format mismatch throws here and ends in the message box
            // below.
            var assessment = JsonSerializer.Deserialize<HealthAssessment>(summaryJson, Json.Options);
            var document = new ReportDocument(
                $"Health report ({Selected.Started.LocalDateTime:g})",
                AppInfo.ProductName, AppInfo.Version, DateTimeOffset.Now,
                null, // the host's hardware/software profile is not stored in the scan record
                assessment,
                null,
                ["Rebuilt from history. System details are in reports exported at the time of the scan."]);

            var folder = Path.Combine(AppInfo.DataDirectory, "reports");
            // Creating the folder first lets the write succeed on a first run, when the folder may
            // not exist yet.
            Directory.CreateDirectory(folder);
            // The file name comes from the scan id, so opening the same scan again overwrites its
            // earlier HTML instead of adding a new file.
            var path = Path.Combine(folder, "health-" + Selected.Id + ".html");
            File.WriteAllText(path, ReportGenerator.ToHtml(document));
            SafeLauncher.OpenFile(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open the report: " + ex.Message, Title);
        }
    }

    /// <summary>Opens the local data folder itself in Explorer (never the files inside it).</summary>
    [RelayCommand]
    private void OpenDataFolder() => SafeLauncher.RevealInExplorer(AppInfo.DataDirectory);
}
