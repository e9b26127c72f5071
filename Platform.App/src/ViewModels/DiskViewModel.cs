/*
 * Lists volumes on first navigation, lets the user pick a root folder, and runs a read-only
 * storage scan whose result is kept for folder drill-down, the largest-files list, the file-type
 * breakdown and a later duplicate search. IsBusy gates the scan, the duplicate search and the
 * cleanup measurement so that only one runs at a time. The scan and the duplicate search share one
 * cancellation source, created at start and disposed when they end. Each scan is recorded in the
 * history store with a begin entry, an end entry and an audit record. The growth line is derived
 * from the stored free-space samples of the system volume.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Storage;
using Platform.Data;
using Platform.Windows;

namespace Platform.App.ViewModels;

/// <summary>
/// Disk visibility and cleanup. Everything in this page is read-only: the scan measures folders, the duplicate
/// search hashes candidates and the cleanup estimate measures locations. No delete is wired to any button.
/// </summary>
public sealed partial class DiskViewModel : PageViewModel
{
    /// <summary>
    /// _cts holds a value only while a scan or duplicate search is running; Cancel reads it, and
    /// when it is null Cancel does nothing.
    /// </summary>
    private readonly StorageScanner _scanner = new();
    private readonly SystemInventoryCollector _inventory;
    private readonly HistoryStore _history;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Assigned only after a scan finishes without error, so a cancelled or failed scan leaves the
    /// previous result in place. Its AllFiles list is filled only when CollectForDuplicates was set
    /// for that scan.
    /// </summary>
    private StorageScanResult? _result;

    public DiskViewModel(SystemInventoryCollector inventory, HistoryStore history)
    {
        _inventory = inventory;
        _history = history;
    }

    public override string Title => "Disk Intelligence";
    public ObservableCollection<VolumeBar> Volumes { get; } = new();
    public ObservableCollection<string> Roots { get; } = new();

    [ObservableProperty] private string? selectedRoot;
    [ObservableProperty] private bool collectForDuplicates;
    /// <summary>
    /// Changing IsBusy makes each listed command re-query its CanExecute, so buttons enable and
    /// disable as work starts and ends.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(CancelCommand), nameof(FindDuplicatesCommand), nameof(MeasureCleanupCommand), nameof(UpCommand))] private bool isBusy;
    [ObservableProperty] private string status = "Choose a drive or folder and scan. Scanning only reads; nothing is deleted.";

    public ObservableCollection<FolderNode> Breadcrumb { get; } = new();
    public ObservableCollection<FolderNode> Children { get; } = new();
    [ObservableProperty] private FolderNode? current;
    [ObservableProperty] private string? currentSummary;
    [ObservableProperty] private FileEntry? selectedFile;
    public ObservableCollection<FileEntry> LargestFiles { get; } = new();
    public ObservableCollection<ExtensionRow> FileTypes { get; } = new();
    public ObservableCollection<CleanupRow> Cleanup { get; } = new();
    [ObservableProperty] private string? cleanupTotal;
    public ObservableCollection<DuplicateRow> Duplicates { get; } = new();
    [ObservableProperty] private string? duplicateSummary;
    [ObservableProperty] private string? growth;

    public override async Task OnNavigatedToAsync()
    {
        // The volume lists are built once per instance; later navigations keep them as they are.
        if (Volumes.Count > 0) return;
        var profile = await _inventory.CollectAsync();
        if (profile.Value is null)
        {
            Status = "Could not read volumes: " + profile.Error;
            return;
        }
        // Volumes that report zero total size are skipped. The bar fill is the used fraction and
        // is flagged below 10% free: a free fraction of 0.08 gives a fill of 0.92 with the flag
        // set.
        foreach (var v in profile.Value.Volumes.Where(v => v.TotalBytes > 0))
        {
            Volumes.Add(new VolumeBar(
                $"{v.RootPath} {v.Label} ({v.FileSystem}, {v.DriveType})",
                $"{Format.Bytes(v.FreeBytes)} free of {Format.Bytes(v.TotalBytes)}",
                1 - v.FreeFraction, v.FreeFraction < 0.10));
            Roots.Add(v.RootPath);
        }
        // The user profile folder is always added as the last root, so the default selection falls
        // back to it when no volume qualifies.
        Roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        SelectedRoot = Roots.FirstOrDefault();
        var system = profile.Value.Volumes.FirstOrDefault(v => v.IsSystem);
        if (system is not null)
        {
            // The change is the last sample's free bytes minus the first. If free space goes from
            // 50 GB to 45 GB, the delta is −5 GB, shown with a minus sign and the absolute value.
            // If no volume is marked as the system volume, Growth stays null.
            var hist = _history.VolumeHistory(system.RootPath, 90);
            if (hist.Count >= 2)
            {
                var deltaBytes = hist[^1].Free - hist[0].Free;
                var sign = deltaBytes >= 0 ? "+" : "−";
                Growth = $"System drive free space changed by {sign}{Format.Bytes(Math.Abs(deltaBytes))} between {hist[0].At.LocalDateTime:d} and {hist[^1].At.LocalDateTime:d} ({hist.Count} samples).";
            }
            else
            {
                Growth = "Storage growth appears after two or more health checks on different days.";
            }
        }
    }

    [RelayCommand]
    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder to analyse" };
        if (dialog.ShowDialog() == true)
        {
            // A folder already in Roots is only selected, not added a second time.
            if (!Roots.Contains(dialog.FolderName)) Roots.Add(dialog.FolderName);
            SelectedRoot = dialog.FolderName;
        }
    }

    private bool NotBusy() => !IsBusy;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task ScanAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedRoot)) return;
        IsBusy = true;
        // Old duplicate groups are cleared because they refer to the previous scan's file list.
        _cts = new CancellationTokenSource();
        Duplicates.Clear();
        DuplicateSummary = null;
        // The returned id lets each exit path (completed, cancelled or failed) close the same
        // history entry.
        var scanId = _history.BeginScan("Storage", false, AppInfo.Version, Environment.OSVersion.Version.ToString());
        try
        {
            // Progress<T> raises its callback on the context that was current when it was created,
            // here the UI thread, so Status can be set directly.
            var progress = new Progress<StorageScanProgress>(p =>
                Status = $"Scanning… {p.Files:N0} files, {p.Folders:N0} folders, {Format.Bytes(p.Bytes)} · {Trim(p.Current)}");
            var options = new StorageScanOptions { CollectAllFiles = CollectForDuplicates };
            var result = _result = await _scanner.ScanAsync(SelectedRoot, options, progress, _cts.Token);
            // The breadcrumb is cleared first so that ShowNode appends the new root as its only
            // entry.
            Breadcrumb.Clear();
            ShowNode(result.Root);
            LargestFiles.Clear();
            foreach (var f in result.LargestFiles.Take(100)) LargestFiles.Add(f);
            FileTypes.Clear();
            // Math.Max keeps the divisor at least 1, so an empty root gives shares of 0 instead of
            // dividing by zero.
            var totalBytes = Math.Max(1, result.Root.SizeBytes);
            foreach (var kv in result.ByExtension.OrderByDescending(k => k.Value.Bytes).Take(20))
                FileTypes.Add(new ExtensionRow(kv.Key, kv.Value.Bytes, kv.Value.Count, (double)kv.Value.Bytes / totalBytes));
            Status = $"Scanned {result.Root.FileCount:N0} files, {Format.Bytes(result.Root.SizeBytes)} in {result.Elapsed.TotalSeconds:0.0} s. " +
                     $"{result.InaccessibleFolders:N0} folders could not be read (permissions); {result.SkippedReparsePoints:N0} links/junctions were not followed. Read-only.";
            _history.EndScan(scanId, "Completed", System.Text.Json.JsonSerializer.Serialize(new { SelectedRoot, result.Root.SizeBytes, result.Root.FileCount, result.InaccessibleFolders }));
            _history.Audit("User", "StorageScanCompleted", new { scanId, result.Root.FileCount, result.Root.SizeBytes });
        }
        catch (OperationCanceledException)
        {
            _history.EndScan(scanId, "Cancelled", null);
            Status = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            _history.EndScan(scanId, "Failed", null);
            Status = "Scan failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // _cts is disposed and set to null so that a later Cancel has nothing to act on.
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Paths longer than 80 characters become an ellipsis plus their last 78 characters, 79 in all.
    /// A path of 100 characters keeps its characters 22 to 99.
    /// </summary>
    private static string Trim(string p) => p.Length <= 80 ? p : "…" + p[^78..];

    private bool CanCancel() => IsBusy;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    public void Open(FolderNode? node)
    {
        // Reparse points are never entered, and neither are folders with no children and no direct
        // file bytes.
        if (node is null || node.IsReparsePoint || (node.Children.Count == 0 && node.OwnFilesBytes == 0)) return;
        ShowNode(node);
    }

    private void ShowNode(FolderNode node)
    {
        // A node already in the breadcrumb (a crumb click or Up) cuts the trail after it, and any
        // other node is appended. With [C:, Users, me], showing Users gives index 1 and leaves
        // [C:, Users].
        var index = Breadcrumb.IndexOf(node);
        if (index >= 0)
        {
            while (Breadcrumb.Count > index + 1) Breadcrumb.RemoveAt(Breadcrumb.Count - 1);
        }
        else
        {
            Breadcrumb.Add(node);
        }
        Current = node;
        Children.Clear();
        // At most 500 children are listed, in the order the scanner gave them.
        foreach (var c in node.Children.Take(500)) Children.Add(c);
        CurrentSummary = $"{node.FullPath} · {Format.Bytes(node.SizeBytes)} · {node.FileCount:N0} files · {Format.Bytes(node.OwnFilesBytes)} directly in this folder" +
                         (node.AccessDenied ? " · some contents could not be read" : "");
        // CanUp depends on the breadcrumb count, not on an observable property, so the command has
        // to be told to re-query.
        UpCommand.NotifyCanExecuteChanged();
    }

    private bool CanUp() => Breadcrumb.Count > 1;

    [RelayCommand(CanExecute = nameof(CanUp))]
    private void Up() => ShowNode(Breadcrumb[^2]);

    [RelayCommand]
    private void Reveal(object? item)
    {
        // A duplicate row reveals only the first of its paths.
        var path = item switch
        {
            FileEntry f => f.FullPath,
            FolderNode n => n.FullPath,
            DuplicateRow d => d.FirstPath,
            CleanupRow c => c.Path,
            _ => null,
        };
        if (path is null) return;
        // A launcher failure is shown in a message box so the command does not throw.
        try { SafeLauncher.RevealInExplorer(path); }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, Title); }
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task MeasureCleanupAsync()
    {
        IsBusy = true;
        Status = "Measuring known temporary and cache locations (read-only)…";
        try
        {
            // Measuring runs on the thread pool so the UI stays responsive while the locations are
            // walked.
            var locations = CleanupClassifier.KnownLocations(Environment.ExpandEnvironmentVariables);
            var estimates = await Task.Run(() => locations.Select(l => CleanupClassifier.Measure(l)).ToList());
            Cleanup.Clear();
            // Locations that do not exist get no row but stay in the estimates list used for the
            // total.
            foreach (var e in estimates.Where(e => e.Exists))
            {
                var note = e.PartiallyInaccessible
                    ? (e.Location.RequiresAdmin ? "Needs administrator to measure fully" : "Partly unreadable")
                    : $"{e.Files:N0} files";
                Cleanup.Add(new CleanupRow(e.Location.Title, ClassLabel(e.Location.Class), e.Location.Explanation, Format.Bytes(e.Bytes), note, e.Location.Path));
            }
            // Only the safe temporary and application cache classes count toward the total;
            // review-only and protected locations are listed but excluded.
            var recoverable = estimates.Where(e => e.Location.Class is CleanupClass.SafeTemporary or CleanupClass.ApplicationCache).Sum(e => e.Bytes);
            CleanupTotal = "About " + Format.Bytes(recoverable) + " sits in temporary and cache locations that are normally safe to clear. " +
                           "Review-only items and protected system areas are listed but not counted. Cleaning (to a restorable quarantine) arrives in milestone 4; for now use Windows Storage Sense.";
            Status = "Cleanup estimate ready. Nothing was deleted.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenStorageSense() => SafeLauncher.OpenUri("ms-settings:storagesense");

    private static string ClassLabel(CleanupClass c) => c switch
    {
        CleanupClass.SafeTemporary => "Safe temporary",
        CleanupClass.ApplicationCache => "Application cache",
        CleanupClass.UserReview => "Review yourself",
        CleanupClass.ProtectedSystem => "Protected system",
        _ => "Unknown",
    };

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task FindDuplicatesAsync()
    {
        // A duplicate search needs a finished scan that collected the full file list, otherwise it
        // only sets guidance text.
        if (_result is null || _result.AllFiles.Count == 0)
        {
            Status = "Tick \"Collect file list for duplicate search\" and scan first.";
            return;
        }
        IsBusy = true;
        _cts = new CancellationTokenSource();
        try
        {
            var progress = new Progress<int>(p => Status = $"Comparing candidate files by size, then SHA-256… {p}%");
            // 1024 × 1024 bytes is the size threshold that the summary text describes as 1 MB or
            // larger.
            var groups = await DuplicateFinder.FindAsync(_result.AllFiles, 1024 * 1024, progress, _cts.Token);
            Duplicates.Clear();
            // Only the first 200 groups get rows, but the summary counts and sums every group.
            foreach (var g in groups.Take(200))
                Duplicates.Add(new DuplicateRow(Format.Bytes(g.FileSizeBytes), g.Paths.Count, Format.Bytes(g.ReclaimableBytes), g.Paths[0], g.Paths));
            DuplicateSummary = $"{groups.Count:N0} groups of identical files (1 MB or larger), {Format.Bytes(groups.Sum(g => g.ReclaimableBytes))} in extra copies. " +
                               "Identical content is confirmed by SHA-256, but whether a copy is needed is your decision: nothing is removed automatically.";
            Status = "Duplicate search finished.";
        }
        catch (OperationCanceledException)
        {
            Status = "Duplicate search cancelled.";
        }
        finally
        {
            // As in the scan, the shared cancellation source is released here whether the search
            // finished, was cancelled or threw.
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
        }
    }
}
