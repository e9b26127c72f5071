/*
 * Backs a read-only registry page that runs an audit into a bound list, exports a chosen key to a
 * timestamped .reg file, and diffs two exports picked through file dialogs. Exports go into the
 * same folder that the compare dialog opens in and that the backups command reveals. Successful
 * audits and exports are also recorded in the history store. A separate row type wraps a startup
 * entry with a bindable enabled flag.
 */
using System.Collections.ObjectModel;
using System.IO;
using Platform.App.Services;
using Platform.Core.RegistryTools;
using Platform.Data;
using Platform.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Platform.App.ViewModels;

/// <summary>
/// Registry & Configuration — audit, export and compare only; nothing on this page changes the registry.
/// </summary>
public sealed partial class RegistryViewModel : PageViewModel
{
    private readonly HistoryStore _history;
    private readonly RegistryAuditor _auditor = new();

    public RegistryViewModel(HistoryStore history)
    {
        _history = history;
        Items = new ObservableCollection<RegistryAuditItem>();
        Diff = new ObservableCollection<RegDiffLine>();
        CommonKeys = new[]
        {
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved",
            @"HKLM\SOFTWARE\Policies",
        };
        // The export key starts on the first common key, so Export works before the user picks or
        // types anything.
        _keyToExport = CommonKeys[0];
        _status = "Read-only. Nothing on this page changes the registry.";
    }

    public override string Title => "Registry & Configuration";
    public ObservableCollection<RegistryAuditItem> Items { get; }
    public ObservableCollection<RegDiffLine> Diff { get; }
    public string[] CommonKeys { get; }
    public string BackupFolder => Path.Combine(AppInfo.DataDirectory, "registry-backups");

    [ObservableProperty]
    private string _keyToExport;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private string? _diffStatus;

    [RelayCommand]
    private async Task AuditAsync()
    {
        Status = "Auditing…";
        // The list is cleared before awaiting, so a failed audit leaves it empty rather than
        // showing stale results.
        Items.Clear();
        try
        {
            foreach (var item in await _auditor.AuditAsync(CancellationToken.None))
            {
                Items.Add(item);
            }
            Status = Items.Count == 0
                ? "No issues found by the audit rules."
                : $"{Items.Count} item(s) to review. None are deleted or changed by this app; each has guidance.";
            _history.Audit("User", "RegistryAudit", new { count = Items.Count });
        }
        catch (Exception ex) { Status = "Audit failed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        Directory.CreateDirectory(BackupFolder);
        // Every character that is not a letter or digit becomes an underscore, so a backslash path
        // such as HKCU\Software turns into HKCU_Software.
        var safeName = new string(KeyToExport.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        // The name is cut to 60 characters, and the timestamp is precise to the second, so two
        // exports of one key give distinct names unless they run within the same second.
        var file = Path.Combine(BackupFolder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{safeName[..Math.Min(60, safeName.Length)]}.reg");
        // The returned message is shown whether or not the export worked, but history is written
        // only when ok is true.
        var (ok, message) = await RegistryAuditor.ExportAsync(KeyToExport, file, CancellationToken.None);
        Status = message;
        if (ok)
        {
            _history.Audit("User", "RegistryExported", new { key = KeyToExport, file = Path.GetFileName(file) });
        }
    }

    [RelayCommand]
    private async Task CompareAsync()
    {
        // Creating the folder first gives the dialog an existing starting directory.
        Directory.CreateDirectory(BackupFolder);
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the EARLIER export",
            Filter = "Registry exports (*.reg)|*.reg",
            InitialDirectory = BackupFolder,
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // One dialog is reused for both picks, so the first path is saved before the second
        // ShowDialog replaces FileName; cancelling either pick leaves the current diff untouched.
        var first = dlg.FileName;
        dlg.Title = "Choose the LATER export";
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        try
        {
            var before = await File.ReadAllTextAsync(first);
            var after = await File.ReadAllTextAsync(dlg.FileName);
            var diff = RegExportDiff.Compare(before, after);
            Diff.Clear();
            // At most 2000 lines are shown, while the status reports the full diff count, so the
            // count can exceed the visible rows.
            foreach (var line in diff.Take(2000))
            {
                Diff.Add(line);
            }
            DiffStatus = diff.Count == 0
                ? "The two exports are identical."
                : $"{diff.Count} difference(s) between {Path.GetFileName(first)} and {Path.GetFileName(dlg.FileName)}.";
        }
        catch (Exception ex) { DiffStatus = "Could not compare: " + ex.Message; }
    }

    [RelayCommand]
    private void OpenBackups()
    {
        Directory.CreateDirectory(BackupFolder);
        SafeLauncher.RevealInExplorer(BackupFolder);
    }
}

/// <summary>A startup entry shown as a row, with its enabled state.</summary>
public sealed partial class StartupRow : ObservableObject
{
    public StartupRow(StartupItem item) { Item = item; _enabled = item.Enabled; }
    public StartupItem Item { get; private set; }
    public string Name => Item.Name;
    public string Location => Item.Location.ToString();
    public string Publisher => Item.Publisher ?? "unknown";
    public string Category => Item.Category;
    public string Note => Item.ToggleNote;
    public string Command => Item.Command;
    /// <summary>
    /// Replace assigns through the generated Enabled property, so bindings are notified; the
    /// constructor sets the backing field instead.
    /// </summary>
    public void Replace(StartupItem i) { Item = i; Enabled = i.Enabled; }

    [ObservableProperty]
    private bool _enabled;
}
