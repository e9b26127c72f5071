/*
 * Runs the uninstaller page. It reads the installed programs through ApplicationDiscoveryService
 * into `_all`. It shows a filtered and sorted copy of them in `Visible`. It drives uninstalls,
 * leftover scans and quarantine moves from the rows the user picks. `_all` is the shared list that
 * counts, badges, the Store tab, startup grouping, install traces, leftover scans and footprint
 * snapshots all read from, and it is filled lazily by `EnsureLoadedAsync` on first navigation.
 * Each uninstall goes through `RunOneAsync`, which snapshots the footprint before and after,
 * records the operation in HistoryStore and saves a receipt to UninstallerStore. The side tabs
 * load once, on first selection, through `LoadTabAsync`; receipts and quarantine are read once by
 * `EnsureStoreRead` instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Core.Software;
using Platform.Core.Software.Uninstaller;
using Platform.Windows.Uninstaller;
using Platform.Windows;
using QuarantineRow = Platform.App.ViewModels.QuarantineRow;
using Platform.Data;
using System.IO;
using System.Windows;

namespace Platform.App.ViewModels;

/// <summary>Software uninstaller page. The installed programs are read when
/// the page is first shown; every change to Windows stays behind the change
/// switch.</summary>
public sealed partial class UninstallerViewModel : PageViewModel
{
    /// <summary>
    /// Used for the inventory read, and also handed to the lazily built `UninstallRunner`.
    /// </summary>
    private readonly ApplicationDiscoveryService _discovery;
    /// <summary>
    /// Receives the combined discovery result in `LastSoftware` after every successful read, so
    /// other pages can use the latest inventory.
    /// </summary>
    private readonly SharedState _state;
    private readonly HistoryStore _history;
    private readonly UninstallerStore _store;
    /// <summary>
    /// Resolved only in `UpdateCounts`, to find this page's navigation item and set its badge.
    /// Until the first count update, the main view model is not created through this reference.
    /// </summary>
    private readonly Lazy<MainViewModel> _main;
    /// <summary>
    /// The full, unfiltered inventory. `Show` replaces it wholesale on every read, while `Visible`
    /// holds only the filtered and sorted view of it.
    /// </summary>
    private List<ProgramRow> _all = [];
    /// <summary>
    /// Holds the first `RefreshAsync` task, so repeated navigation awaits the same read instead of
    /// starting another. The Refresh command reads again without replacing it.
    /// </summary>
    private Task? _loading;

    public const string VmPending = "VM-verify pending";

    public override string Title => "Uninstaller";

    public SharedState State => _state;

    /// <summary>
    /// Read from ChangeFlags on every access. It gates single uninstall (checked inside the
    /// command), batch uninstall and leftover removal.
    /// </summary>
    public bool ChangesEnabled => ChangeFlags.ChangesEnabled;

    public string ChangesOffReason => ChangeFlags.OffReason;

    /// <summary>
    /// Raised at the end of every `UpdateCounts`, after the counts, summary line and badge are set.
    /// </summary>
    public event EventHandler? SummaryChanged;

    /// <summary>
    /// Holds one of the `Tab*` constants. Each change starts `LoadTabAsync` for the new tab.
    /// </summary>
    [ObservableProperty]
    private int _selectedTab;

    /// <summary>
    /// While true, the Refresh command is disabled, so only one inventory read runs from the
    /// command at a time.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isLoading;

    [ObservableProperty]
    private string _status = "";

    /// <summary>
    /// Null when discovery reported no errors. Otherwise it holds the error count followed by at
    /// most the first three messages, joined with "; ".
    /// </summary>
    [ObservableProperty]
    private string? _sourceErrors;

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private ProgramFilter _filter;

    [ObservableProperty]
    private ProgramSort _sort;

    [ObservableProperty]
    private bool _sortDescending;

    [ObservableProperty]
    private ObservableCollection<ProgramRow> _visible = [];

    [ObservableProperty]
    private ProgramRow? _selected;

    // InstalledCount follows _all.Count, which the measure command needs to be above zero.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MeasureSizesCommand))]
    private int _installedCount;

    /// <summary>
    /// Also feeds the navigation badge in `UpdateCounts`.
    /// </summary>
    [ObservableProperty]
    private int _brokenCount;

    /// <summary>
    /// Counts programs whose known size is at least 500 MiB. Programs with no size yet never count,
    /// because a null size compares false.
    /// </summary>
    [ObservableProperty]
    private int _largeCount;

    [ObservableProperty]
    private string _summaryLine = "Reading installed programs…";

    /// <summary>
    /// Recounted from the rows' `IsChecked` after every tick change and after every reread. It
    /// enables the batch uninstall command.
    /// </summary>
    [ObservableProperty]
    private int _checkedCount;

    /// <summary>
    /// Each choice pairs a filter value with its label. `ProgramQuery.Matches` decides what each
    /// value lets through.
    /// </summary>
    public IReadOnlyList<Choice<ProgramFilter>> FilterChoices { get; } =
    [
        new(ProgramFilter.All, "All"),
        new(ProgramFilter.RecentlyInstalled, "Recently installed"),
        new(ProgramFilter.Large, "Large"),
        new(ProgramFilter.RarelyUsed, "Rarely used"),
        new(ProgramFilter.StoreApps, "Store apps"),
        new(ProgramFilter.Broken, "Broken uninstaller")
    ];

    public IReadOnlyList<Choice<ProgramSort>> SortChoices { get; } =
    [
        new(ProgramSort.Name, "Name"),
        new(ProgramSort.Publisher, "Publisher"),
        new(ProgramSort.Size, "Size"),
        new(ProgramSort.Installed, "Install date"),
        new(ProgramSort.LastUsed, "Last used")
    ];

    /// <summary>
    /// Makes `EnsureStoreRead` run once, whether it is reached from navigation or from
    /// `EnsureLoadedAsync`.
    /// </summary>
    private bool _storeRead;
    /// <summary>
    /// Set when another page asks for a program that is not in `_all` yet. `Show` retries it after
    /// every discovery, and it clears once the program is found.
    /// </summary>
    private string? _pendingSelectKey;
    /// <summary>
    /// Replaced on every measuring run, and cancelled by the Cancel measure command.
    /// </summary>
    private CancellationTokenSource? _measureCts;
    /// <summary>
    /// Belongs to the details load in flight. A new selection cancels it before starting its own.
    /// </summary>
    private CancellationTokenSource? _detailsCts;

    [ObservableProperty]
    private bool _isMeasuring;

    /// <summary>
    /// One collector serves both the details pane and the before/after uninstall snapshots.
    /// </summary>
    private readonly FootprintCollector _footprints = new();

    [ObservableProperty]
    private string _detailsStatus = "";

    /// <summary>
    /// Filled by `LoadDetailsAsync` for the selected program, and cleared on every selection
    /// change.
    /// </summary>
    public ObservableCollection<FootprintItem> SelectedFootprint { get; } = [];

    public UninstallerViewModel(ApplicationDiscoveryService discovery, SharedState state,
        HistoryStore history, UninstallerStore store, Lazy<MainViewModel> main)
    {
        _discovery = discovery;
        _state = state;
        _history = history;
        _store = store;
        _main = main;
        InitUninstall();
    }

    /// <summary>
    /// Both calls guard against repeats, so navigating back to the page rereads nothing.
    /// </summary>
    public override Task OnNavigatedToAsync()
    {
        EnsureStoreRead();
        return EnsureLoadedAsync();
    }

    private void EnsureStoreRead()
    {
        if (_storeRead) return;
        _storeRead = true;
        RefreshReceipts();
        RefreshQuarantine();
    }

    public Task EnsureLoadedAsync()
    {
        EnsureStoreRead();
        // The first caller starts the read and later callers get the same task. `RefreshAsync`
        // catches every exception, so this task always completes normally; after a failed read,
        // only the Refresh command retries.
        return _loading ??= RefreshAsync();
    }

    private bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        // Also disables the Refresh command through its CanExecute.
        IsLoading = true;
        Status = "Reading uninstall registrations, Windows Installer products and Store packages (read-only)…";
        try
        {
            // The Start menu read is started without awaiting. It runs alongside desktop and Store
            // discovery, and is awaited only when the results are combined.
            var shortcuts = _discovery.ReadStartMenuAsync(CancellationToken.None);
            var desktop = await _discovery.DiscoverDesktopAsync(false, CancellationToken.None);
            // Desktop programs are shown first, so the list fills before the slower Store read
            // finishes; the second `Show` replaces them with the combined list.
            Show(desktop);
            Status = $"{_all.Count} desktop programs found. Reading Store apps…";
            var packages = await _discovery.DiscoverStoreAsync(false, CancellationToken.None);
            var combined = ApplicationDiscoveryService.Combine(desktop, packages, await shortcuts);
            Show(combined);
            // Shared only after the combined list is built, never with the desktop-only partial
            // result.
            _state.LastSoftware = combined;
            Status = $"{_all.Count} programs found.";
            // Last-used dates are filled in after the rows exist, because `LoadFactsAsync` walks
            // `_all`.
            await LoadFactsAsync();
            // Runs after `Show`, so `BrokenCount` in the audit entry matches the list just read.
            _history.Audit("User", "UninstallerInventoryRead", new { _all.Count, BrokenCount });
        }
        catch (Exception ex)
        {
            Status = "Could not read the installed programs: " + ex.Message;
            ErrorLog.Write("Uninstaller", ex);
        }
        finally
        {
            // Runs on success and on failure, so the Refresh command always becomes available
            // again.
            IsLoading = false;
        }
    }

    /// <summary>Replaces the rows with a fresh discovery result, keeping the
    /// selection, the ticks and any sizes or last-used dates already known.</summary>
    private void Show(DiscoveryResult r)
    {
        // The selection and the ticks are captured by program key, case-insensitively, because
        // every row object is replaced below.
        var selectedKey = Selected?.App.Key;
        var ticked = _all.Where(x => x.IsChecked).Select(x => x.App.Key)
                         .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Maps each old key to its row, so folder sizes and last-used dates gathered earlier
        // survive a reread.
        var known = _all.ToDictionary(x => x.App.Key, StringComparer.OrdinalIgnoreCase);
        _all = [.. r.Apps.Select(a =>
        {
            var f = ProgramFacts.From(a, System.IO.File.Exists);
            if (known.TryGetValue(a.Key, out var old))
            {
                // A size reported by the new read wins, together with its source. Otherwise the
                // old size and source stay, so a 1.2 GB measured folder is not lost on refresh.
                // Last-used always comes from the old row, because `LoadFactsAsync` fills it only
                // after `Show`.
                f = f with
                {
                    SizeBytes = f.SizeBytes ?? old.Facts.SizeBytes,
                    SizeSource = f.SizeBytes.HasValue ? f.SizeSource : old.Facts.SizeSource,
                    LastUsed = old.Facts.LastUsed,
                    LastUsedSource = old.Facts.LastUsedSource
                };
            }
            var row = new ProgramRow(a, f) { IsChecked = ticked.Contains(a.Key) };
            // Any tick change on the new row recounts `CheckedCount`, which in turn enables or
            // disables batch uninstall.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ProgramRow.IsChecked)) UpdateChecked();
            };
            return row;
        })];
        SourceErrors = r.SourceErrors.Count == 0 ? null
            : $"{r.SourceErrors.Count} entries could not be read: " +
              string.Join("; ", r.SourceErrors.Take(3));
        // The view is rebuilt before the selection is restored, so the selection is looked up
        // among the new row objects.
        ApplyView();
        // Points the selection at the new row with the same key, or at null if the program is
        // gone. The change handler then clears the plan and reloads the details.
        if (selectedKey != null)
            Selected = _all.FirstOrDefault(a =>
                a.App.Key.Equals(selectedKey, StringComparison.OrdinalIgnoreCase));
        // A jump requested before the list existed is honoured now that the rows are in.
        if (_pendingSelectKey != null) SelectByKey(_pendingSelectKey);
        UpdateCounts();
        // Ticks of programs that are gone leave with their rows.
        UpdateChecked();
    }

    private void UpdateCounts()
    {
        InstalledCount = _all.Count;
        BrokenCount = _all.Count(r => r.IsBroken);
        // 500 * 1024 * 1024 = 524,288,000 bytes, so a program of exactly 500 MiB counts as large.
        LargeCount = _all.Count(r => r.Facts.SizeBytes >= 500L * 1024 * 1024);
        SummaryLine = ProgramQuery.Summary(InstalledCount, BrokenCount, LargeCount);
        // The page's item is found by reference. If it is missing, the badge is skipped but the
        // summary event still fires.
        var item = _main.Value.Items.FirstOrDefault(i => ReferenceEquals(i.Page, this));
        if (item != null)
        {
            item.BadgeNoun = BrokenCount == 1 ? "broken uninstaller" : "broken uninstallers";
            // A null badge hides it. For example, 1 broken uninstaller shows "1" with the singular
            // noun, and 0 shows no badge.
            item.Badge = BrokenCount > 0 ? BrokenCount.ToString() : null;
        }
        SummaryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateChecked() => CheckedCount = _all.Count(r => r.IsChecked);

    private void ApplyView()
    {
        // One clock reading is used for the whole pass, so date filters such as recently installed
        // compare every row against the same instant.
        var now = DateTimeOffset.Now;
        var view = ProgramQuery.Sort(
            _all.Where(r => ProgramQuery.Matches(r.App, r.Facts, Filter, Search, now)),
            r => r.App, r => r.Facts, Sort, SortDescending);
        // The selection is set again only if the row survives the new filter. Otherwise it is left
        // as it is here.
        var keep = Selected;
        Visible = [.. view];
        if (keep != null && Visible.Contains(keep)) Selected = keep;
    }

    /// <summary>
    /// Each of these four changes re-runs the filter and sort over `_all`.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplyView();

    partial void OnFilterChanged(ProgramFilter value) => ApplyView();

    partial void OnSortChanged(ProgramSort value) => ApplyView();

    partial void OnSortDescendingChanged(bool value) => ApplyView();

    partial void OnSelectedChanged(ProgramRow? value)
    {
        // Clears the previous program's plan and leftovers, so uninstall and quarantine cannot act
        // on stale results for another program.
        Plan = null;
        Leftovers.Clear();
        UninstallStatus = "";
        // Fire-and-forget: `LoadDetailsAsync` handles its own errors and cancels any earlier load.
        _ = LoadDetailsAsync(value);
        PreviewUninstallCommand.NotifyCanExecuteChanged();
        UninstallCommand.NotifyCanExecuteChanged();
        FindLeftoversCommand.NotifyCanExecuteChanged();
        OpenLocationCommand.NotifyCanExecuteChanged();
    }

    partial void OnCheckedCountChanged(int value) => UninstallBatchCommand.NotifyCanExecuteChanged();

    /// <summary>Jumps to a program from another page. Clears the filter and
    /// search that might hide it; if the list has not been read yet,
    /// remembers the request.</summary>
    public void SelectByKey(string key)
    {
        // The lookup is case-insensitive, matching how keys are compared in `Show`.
        var row = _all.FirstOrDefault(a => a.App.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (row == null)
        {
            // The list has not been read yet, or the program is missing; `Show` tries this key
            // again after each discovery.
            _pendingSelectKey = key;
            return;
        }
        _pendingSelectKey = null;
        // The filter and search are reset only when they hide the row. Each of the two assignments
        // rebuilds the view.
        if (!Visible.Contains(row))
        {
            Filter = ProgramFilter.All;
            Search = "";
        }
        // Switching to the Programs tab loads nothing, because `LoadTabAsync` has no case for it.
        SelectedTab = TabPrograms;
        Selected = row;
    }

    [RelayCommand]
    private void ClearChecks()
    {
        // Each untick raises the row's `PropertyChanged`, so `CheckedCount` falls to zero and
        // batch uninstall disables.
        foreach (var r in _all) r.IsChecked = false;
    }

    [RelayCommand]
    private void OpenAppsSettings() => SafeLauncher.OpenUri("ms-settings:appsfeatures");

    /// <summary>
    /// Needs a non-empty install location that exists as a folder. It is re-evaluated when the
    /// selection changes.
    /// </summary>
    private bool CanOpenLocation() => Selected?.App.InstallLocation is { Length: > 0 } p
                                      && System.IO.Directory.Exists(p);

    [RelayCommand(CanExecute = nameof(CanOpenLocation))]
    private void OpenLocation()
    {
        // A failure to open the folder is shown in a message box titled with the page name.
        try
        {
            SafeLauncher.RevealInExplorer(Selected!.App.InstallLocation!);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title);
        }
    }

    /// <summary>Text shown for each place a program is registered.</summary>
    public static string ScopeLabel(AppSource s) => s switch
    {
        AppSource.ArpMachine64 => "All users (64-bit)",
        AppSource.ArpMachine32 => "All users (32-bit)",
        AppSource.ArpUser => "This user",
        AppSource.MsiHidden => "Hidden Windows Installer",
        AppSource.Store => "Store / MSIX (this user)",
        _ => s.ToString()
    };

    /// <summary>Fills in when each program was last used, from the
    /// UserAssist records (read-only).</summary>
    private async Task LoadFactsAsync()
    {
        // The UserAssist records are read once, on the thread pool, and shared across all rows.
        var entries = await Task.Run(UserAssistReader.Read);
        // Matching runs off the UI thread. The rows are updated after the await, back on the
        // calling context. Rows with no match keep the last-used date `Show` carried over.
        foreach (var (row, used) in await Task.Run(() =>
                     _all.Select(r => (row: r, used: LastUsedResolver.For(r.App, entries)))
                         .ToList()))
        {
            if (used.HasValue)
                row.Facts = row.Facts with
                {
                    LastUsed = used,
                    LastUsedSource = LastUsedSource.UserAssist
                };
        }
        // Last-used dates feed the rarely-used filter and the last-used sort, so the view is
        // rebuilt.
        ApplyView();
    }

    /// <summary>
    /// Needs at least one program. `InstalledCount` re-raises this check as the list changes.
    /// </summary>
    private bool CanMeasure() => !IsMeasuring && _all.Count > 0;

    [RelayCommand(CanExecute = nameof(CanMeasure))]
    private async Task MeasureSizesAsync()
    {
        // A fresh source per run, so an earlier cancel does not stop this one.
        _measureCts = new CancellationTokenSource();
        IsMeasuring = true;
        MeasureSizesCommand.NotifyCanExecuteChanged();
        CancelMeasureCommand.NotifyCanExecuteChanged();
        // Skips sizes the installer already reported. A path must be longer than three characters,
        // so a bare drive root such as "C:\" is never measured. The folder must also exist.
        var todo = _all.Where(r =>
            r.Facts.SizeSource != SizeSource.Installer &&
            r.App.InstallLocation is { Length: > 3 } p && System.IO.Directory.Exists(p))
            .ToList();
        var done = 0;
        try
        {
            foreach (var row in todo)
            {
                Status = $"Measuring install folders: {done}/{todo.Count} · {row.Name}";
                row.IsMeasuring = true;
                // Folders are measured one at a time with the shared token, so a cancel stops at
                // the current folder.
                var (bytes, _, _) = await FolderSize.MeasureAsync(row.App.InstallLocation!, _measureCts.Token);
                // A measured size replaces any earlier measured or carried-over size for the row.
                row.Facts = row.Facts with { SizeBytes = bytes, SizeSource = SizeSource.FolderMeasured };
                row.IsMeasuring = false;
                done++;
            }
            Status = $"Measured {done} install folder(s). " +
                     "Sizes marked * were counted on this PC; the others come from the installer.";
        }
        catch (OperationCanceledException)
        {
            // For example, cancelling during the fourth of ten folders reports "Stopped after 3 of
            // 10 folders."
            Status = $"Stopped after {done} of {todo.Count} folders.";
        }
        finally
        {
            // Clears the per-row indicator on every listed row, including the one interrupted by a
            // cancel.
            foreach (var row in todo) row.IsMeasuring = false;
            IsMeasuring = false;
            MeasureSizesCommand.NotifyCanExecuteChanged();
            CancelMeasureCommand.NotifyCanExecuteChanged();
            // Counts are updated because `LargeCount` depends on the sizes just measured.
            UpdateCounts();
            ApplyView();
        }
    }

    private bool CanCancelMeasure() => IsMeasuring;

    [RelayCommand(CanExecute = nameof(CanCancelMeasure))]
    private void CancelMeasure() => _measureCts?.Cancel();

    private async Task LoadDetailsAsync(ProgramRow? row)
    {
        // The previous load is cancelled first, so its results cannot land in the pane of the new
        // selection.
        _detailsCts?.Cancel();
        SelectedFootprint.Clear();
        if (row == null)
        {
            DetailsStatus = "";
            return;
        }
        // The local copy keeps checking this load's own token, even after a newer selection
        // replaces `_detailsCts`.
        var cts = _detailsCts = new CancellationTokenSource();
        DetailsStatus = "Reading what this program has on the PC (read-only)…";
        try
        {
            var snapshot = await _footprints.CollectAsync(row.App, "details",
                false, _all.Select(r => r.App).ToList(), cts.Token);
            // Catches a cancel that arrives after collection finished but before the items are
            // added.
            if (cts.IsCancellationRequested) return;
            foreach (var item in snapshot.Items) SelectedFootprint.Add(item);
            DetailsStatus = snapshot.Items.Count == 0
                ? "Nothing found outside the uninstall list."
                : $"{snapshot.Items.Count} item(s) on this PC belong to it.";
        }
        catch (OperationCanceledException) { /* another program was selected */ }
        catch (Exception ex)
        {
            DetailsStatus = "Could not read the details: " + ex.Message;
            ErrorLog.Write("UninstallerDetails", ex);
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportReceiptCommand))]
    private UninstallReceipt? _selectedReceipt;

    public ObservableCollection<UninstallReceipt> Receipts { get; } = [];

    public ObservableCollection<QuarantineRow> QuarantineRows { get; } = [];

    [ObservableProperty]
    private string _receiptStatus = "";

    /// <summary>
    /// `ReceiptDetail` is computed, so its change is raised by hand whenever the selected receipt
    /// changes.
    /// </summary>
    partial void OnSelectedReceiptChanged(UninstallReceipt? value) => OnPropertyChanged(nameof(ReceiptDetail));

    /// <summary>
    /// Builds four lines: the verify text, the message, the diff summary (or a note that no
    /// snapshot exists), and the moved leftovers (or a note that none were moved).
    /// </summary>
    public string ReceiptDetail => SelectedReceipt == null ? ""
        : string.Join("\n", SelectedReceipt.VerifyText, SelectedReceipt.Message,
            SelectedReceipt.Diff?.Summary ?? "No before/after snapshot was recorded.",
            SelectedReceipt.LeftoversMoved.Count > 0
                ? "Moved to quarantine:\n  " + string.Join("\n  ", SelectedReceipt.LeftoversMoved)
                : "No leftovers were moved.");

    /// <summary>
    /// Rereads up to 200 receipts and keeps the selection by Id. If the selected receipt is no
    /// longer listed, the selection becomes null.
    /// </summary>
    private void RefreshReceipts()
    {
        var keep = SelectedReceipt?.Id;
        Receipts.Clear();
        foreach (var r in _store.ListReceipts(200)) Receipts.Add(r);
        SelectedReceipt = Receipts.FirstOrDefault(r => r.Id == keep);
    }

    private bool CanExport() => SelectedReceipt != null;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private void ExportReceipt()
    {
        var r = SelectedReceipt!;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "HTML file|*.html",
            FileName = $"Uninstall receipt {Sanitize(r.AppName)} {r.At:yyyy-MM-dd}.html",
            Title = "Export receipt"
        };
        // Cancelling the dialog writes nothing and changes no status.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Only IO and access errors are reported in the status. Other exceptions propagate.
            System.IO.File.WriteAllText(dlg.FileName,
                Platform.Reports.ReceiptReport.ToHtml(r, AppInfo.ProductName, AppInfo.Version));
            ReceiptStatus = "Saved " + dlg.FileName;
            _history.Audit("User", "ReceiptExported", new { r.AppName, dlg.FileName });
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            ReceiptStatus = "Could not save: " + ex.Message;
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_'; for example, "A/B: C"
    /// becomes "A_B_ C".
    /// </summary>
    private static string Sanitize(string s) =>
        new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>
    /// Rebuilds one row per quarantine record. The size of each row is measured in the background
    /// and fills in when done.
    /// </summary>
    private void RefreshQuarantineRows()
    {
        QuarantineRows.Clear();
        foreach (var rec in Quarantined)
        {
            var row = new QuarantineRow(rec);
            QuarantineRows.Add(row);
            _ = MeasureQuarantineAsync(row);
        }
    }

    /// <summary>
    /// Static and fire-and-forget. Only IO and access errors are turned into "unknown"; other
    /// exceptions stay in the unobserved task.
    /// </summary>
    private static async Task MeasureQuarantineAsync(QuarantineRow row)
    {
        try
        {
            var (bytes, _, truncated) = await FolderSize.MeasureAsync(
                row.Record.StoredPath, CancellationToken.None);
            // The truncated flag means part of the folder could not be read, so the size shown is
            // a lower bound.
            row.SizeText = Platform.Core.Diagnostics.Format.Bytes(bytes) + (truncated ? " (partly unreadable)" : "");
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            row.SizeText = "unknown";
        }
    }

    private static bool NeverEnabled() => false;

    [RelayCommand(CanExecute = nameof(NeverEnabled))]
    private void RemovePermanently(QuarantineRow row)
    {
    }

    /// <summary>
    /// The last evidence scanned or loaded. The hand-off script is built from it.
    /// </summary>
    private SapEvidence? _sapEvidence;
    private CancellationTokenSource? _sapCts;

    /// <summary>
    /// Toggles the scan, cancel and load commands together. Loading shares the scan's CanExecute,
    /// so a file cannot be loaded during a scan.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SapScanCommand), nameof(SapCancelCommand), nameof(SapLoadCommand))]
    private bool _isSapScanning;

    [ObservableProperty]
    private bool _sapIncludeAcl;

    [ObservableProperty]
    private string _sapStatus =
        "Not scanned yet. The scan is read-only and takes under a minute (a few minutes with the permissions check).";

    [ObservableProperty]
    private string _sapHeadline = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SapSaveScriptCommand))]
    private bool _hasSapResult;

    public ObservableCollection<SapFinding> SapFindings { get; } = [];

    public ObservableCollection<string> SapNotRun { get; } = [];

    public string SapIntro =>
        "Looks for what blocks a clean SAP Business One or SQL Server uninstall " +
        "or reinstall: hidden Windows Installer packages, missing cached " +
        "installers, stale SQL dependency records, damaged installer " +
        "permissions, port collisions and driver versions. Ported from the " +
        "tested PowerShell scan. It never opens a database or changes anything.";

    private bool CanSapScan() => !IsSapScanning;

    [RelayCommand(CanExecute = nameof(CanSapScan))]
    private async Task SapScanAsync()
    {
        // A new source per scan, so a cancel from an earlier scan does not carry over.
        _sapCts = new CancellationTokenSource();
        IsSapScanning = true;
        SapStatus = "Scanning (read-only)…";
        try
        {
            // `Progress<T>` captures the context it is created on, so progress text from the
            // scanner is posted back to the UI thread.
            var progress = new Progress<string>(s => SapStatus = s);
            var e = await SapScanner.ScanAsync(SapIncludeAcl, progress, _sapCts.Token);
            // Passes the computer name and whether the scan ran elevated as the source line of the
            // status.
            Show(e, $"Scanned this PC ({e.Computer}), {(e.Elevated ? "as administrator" : "as a standard user, which is how Windows Installer sees the keys")}.");
            _history.Audit("User", "SapSqlScan", new { SapFindings.Count, SapIncludeAcl });
        }
        catch (OperationCanceledException) { SapStatus = "Scan stopped."; }
        catch (Exception ex)
        {
            SapStatus = "The scan failed: " + ex.Message;
            ErrorLog.Write("SapScan", ex);
        }
        finally { IsSapScanning = false; }
    }

    private bool CanSapCancel() => IsSapScanning;

    [RelayCommand(CanExecute = nameof(CanSapCancel))]
    private void SapCancel() => _sapCts?.Cancel();

    [RelayCommand(CanExecute = nameof(CanSapScan))]
    private void SapLoad()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "SAP/SQL scan (*.json)|*.json",
            Title = "Open a saved scan"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var fi = new System.IO.FileInfo(dlg.FileName);
            // Files over 20,000,000 bytes are rejected before anything is read into memory.
            if (fi.Length > 20_000_000)
            {
                SapStatus = "That file is too large to be a scan.";
                return;
            }
            // A loaded file goes through the same `Show` as a live scan, so findings, not-run
            // checks and the save command behave identically.
            Show(SapEvidenceReader.Parse(System.IO.File.ReadAllText(dlg.FileName)),
                "Loaded " + fi.Name + ".");
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
                                   or System.IO.IOException
                                   or UnauthorizedAccessException
                                   or InvalidOperationException)
        {
            // JSON, IO, access and invalid-operation errors all end here, so a bad file only
            // changes the status.
            SapStatus = "That file is not a scan this app can read: " + ex.Message;
        }
    }

    private void Show(SapEvidence e, string source)
    {
        // The previous result is fully replaced. Findings and not-run checks are cleared before
        // they are refilled.
        _sapEvidence = e;
        var findings = SapRules.Evaluate(e);
        SapFindings.Clear();
        foreach (var f in findings) SapFindings.Add(f);
        SapNotRun.Clear();
        foreach (var n in SapRules.NotRun(e)) SapNotRun.Add(n);
        SapHeadline = SapRules.Headline(findings);
        HasSapResult = true;
        // For example: "Loaded scan.json. 5 … installer packages (2 hidden from Programs and
        // Features), 3 services, 4 folders, 1 finding(s)."
        SapStatus = $"{source} {e.Msi.Count} SQL/SAP installer packages " +
                    $"({e.Msi.Count(m => m.Hidden)} hidden from Programs and Features), " +
                    $"{e.Services.Count} services, {e.Folders.Count} folders, " +
                    $"{findings.Count} finding(s).";
    }

    /// <summary>
    /// Needs both the flag and the evidence. The flag raises this check; the evidence is set just
    /// before it in `Show`.
    /// </summary>
    private bool CanSaveScript() => HasSapResult && _sapEvidence != null;

    [RelayCommand(CanExecute = nameof(CanSaveScript))]
    private void SapSaveScript()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "SQL script|*.sql",
            FileName = $"IxroZa-DBA-handoff-{_sapEvidence!.Computer}-{DateTime.Now:yyyy-MM-dd}.sql",
            Title = "Save the hand-off script for your DBA"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Only writes the script file. Nothing here executes it.
            System.IO.File.WriteAllText(dlg.FileName,
                SapScriptHandoff.Build(_sapEvidence, DateTimeOffset.Now));
            SapStatus = "Saved " + dlg.FileName + ". Give it to your DBA to review: this app never runs it.";
            _history.Audit("User", "SapHandoffSaved", new { dlg.FileName });
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            SapStatus = "Could not save: " + ex.Message;
        }
    }

    /// <summary>
    /// `SelectedTab` holds one of these values, and `LoadTabAsync` switches on them.
    /// </summary>
    public const int TabPrograms = 0;
    public const int TabApps = 1;
    public const int TabUpdates = 2;
    public const int TabStartup = 3;
    public const int TabExtensions = 4;
    public const int TabTrace = 5;
    public const int TabSap = 6;
    public const int TabReceipts = 7;
    public const int TabQuarantine = 8;

    /// <summary>
    /// Tabs already loaded, or loading. A failed load removes its tab, so selecting it again
    /// retries.
    /// </summary>
    private readonly HashSet<int> _tabLoaded = [];

    [ObservableProperty]
    private string _tabStatus = "";

    /// <summary>
    /// Fire-and-forget: `LoadTabAsync` reports its own errors in `TabStatus`.
    /// </summary>
    partial void OnSelectedTabChanged(int value) => _ = LoadTabAsync(value);

    private async Task LoadTabAsync(int tab, bool force = false)
    {
        // `Add` returns false for a tab already in the set. For example, selecting Updates twice
        // reads it only once, unless `force` is true.
        if (!force && !_tabLoaded.Add(tab)) return;
        try
        {
            switch (tab)
            {
                case TabApps:
                    // Store apps come from `_all`, so the inventory must be read first.
                    await EnsureLoadedAsync();
                    FillStoreApps();
                    break;
                case TabUpdates:
                    await LoadUpdatesAsync();
                    break;
                case TabStartup:
                    await LoadStartupAsync();
                    break;
                case TabExtensions:
                    await LoadExtensionsAsync();
                    break;
                case TabTrace:
                    LoadTraces();
                    break;
                case TabSap:
                    // Programs, Receipts and Quarantine have no case here. They are marked as
                    // loaded and read nothing; receipts and quarantine come from
                    // `EnsureStoreRead`.
                    break; // waits for the scan button
            }
        }
        catch (Exception ex)
        {
            // The tab is forgotten, so selecting it again tries the read once more.
            _tabLoaded.Remove(tab);
            TabStatus = "Could not read this tab: " + ex.Message;
            ErrorLog.Write("UninstallerTab" + tab, ex);
        }
    }

    public ObservableCollection<ProgramRow> StoreApps { get; } = [];

    [ObservableProperty]
    private string _storeStatus = "";

    [ObservableProperty]
    private ProgramRow? _selectedStoreApp;

    /// <summary>
    /// Lists only rows from Store discovery, sorted by name without regard to case in the current
    /// culture.
    /// </summary>
    private void FillStoreApps()
    {
        StoreApps.Clear();
        foreach (var r in _all.Where(r => r.App.Source == AppSource.Store)
                              .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
            StoreApps.Add(r);
        StoreStatus = $"{StoreApps.Count} Store apps for this user. " +
                      "Removing one is per user and runs from the Programs tab (needs the change switch).";
    }

    [RelayCommand]
    private void OpenOptionalFeatures() => SafeLauncher.OpenUri("ms-settings:optionalfeatures");

    [RelayCommand]
    private void OpenStoreAppInPrograms()
    {
        // `SelectByKey` also switches to the Programs tab and clears a filter that would hide the
        // app.
        if (SelectedStoreApp is { } row) SelectByKey(row.App.Key);
    }

    public const string FeaturesNote =
        "Optional Windows features (such as Hyper-V or .NET Framework 3.5) are listed by DISM, " +
        "which needs administrator rights. The list and any change go through the elevated helper, " +
        "which does not offer this yet.";

    public ObservableCollection<UpdateEntry> Updates { get; } = [];

    [ObservableProperty]
    private string _updatesStatus = "";

    public ObservableCollection<StartupGroupRow> StartupRows { get; } = [];

    [ObservableProperty]
    private string _startupStatus = "";

    public ObservableCollection<BrowserExtension> Extensions { get; } = [];

    [ObservableProperty]
    private string _extensionsStatus = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenBrowserExtensionsCommand))]
    private BrowserExtension? _selectedExtension;

    /// <summary>
    /// Replaces the list only after the read succeeds. An exception leaves the old list and is
    /// reported by `LoadTabAsync`.
    /// </summary>
    private async Task LoadUpdatesAsync()
    {
        UpdatesStatus = "Reading installed updates (read-only)…";
        var updates = await UpdateReader.ReadAsync();
        Updates.Clear();
        foreach (var u in updates) Updates.Add(u);
        UpdatesStatus = $"{Updates.Count} updates listed. " +
                        "Removing an update is switched off (VM-verify pending); use Windows Update > " +
                        "Update history > Uninstall updates for now.";
    }

    private async Task LoadStartupAsync()
    {
        StartupStatus = "Reading startup entries (read-only)…";
        // The inventory is needed, because startup entries are matched to installed programs.
        await EnsureLoadedAsync();
        var refs = await StartupRefs.ReadAsync();
        var g = StartupGrouper.Group(refs, _all.Select(r => r.App));
        StartupRows.Clear();
        // Maps each key to its display name. A group whose key has no row falls back to showing
        // the key itself.
        var names = _all.ToDictionary(r => r.App.Key, r => r.Name, StringComparer.OrdinalIgnoreCase);
        // Groups are ordered by display name, and each group's entries are added in the grouper's
        // order.
        foreach (var (key, list) in g.ByApp.OrderBy(kv => names.GetValueOrDefault(kv.Key, kv.Key),
                                                     StringComparer.CurrentCultureIgnoreCase))
        {
            foreach (var r in list)
                StartupRows.Add(new StartupGroupRow(names.GetValueOrDefault(key, key), r.Name,
                    r.Command, r.Location, r.Enabled ? "On" : "Off"));
        }
        // Entries no installed program owns come last, sorted by their own name.
        foreach (var r in g.Unmatched.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
            StartupRows.Add(new StartupGroupRow("(no installed program owns this)",
                r.Name, r.Command, r.Location, r.Enabled ? "On" : "Off"));
        // For example, 12 entries with 3 unmatched report "9 belong to an installed program … 3 do
        // not".
        StartupStatus = $"{refs.Count} startup entries: {refs.Count - g.Unmatched.Count} belong to an " +
                        $"installed program (their file is inside its install folder), " +
                        $"{g.Unmatched.Count} do not. Change them in Performance Optimizer.";
    }

    private async Task LoadExtensionsAsync()
    {
        ExtensionsStatus = "Reading browser profile folders (read-only)…";
        var extensions = await BrowserExtensionReader.ReadAsync();
        Extensions.Clear();
        foreach (var e in extensions) Extensions.Add(e);
        ExtensionsStatus = $"{Extensions.Count} extensions in Edge, Chrome and Firefox. " +
                           "To remove one, open the browser's own extensions page: this app never edits browser files.";
    }

    /// <summary>
    /// Needs a selected extension and a browser executable found for its browser.
    /// </summary>
    private bool CanOpenExtensions() =>
        SelectedExtension != null && BrowserExtensionReader.BrowserExe(SelectedExtension.Browser) != null;

    [RelayCommand(CanExecute = nameof(CanOpenExtensions))]
    private void OpenBrowserExtensions()
    {
        var browser = SelectedExtension!.Browser;
        // Started without the shell. The extensions page goes in as a single argument through
        // `ArgumentList`, and the returned process handle is disposed at once.
        var psi = new System.Diagnostics.ProcessStartInfo(BrowserExtensionReader.BrowserExe(browser)!)
        { UseShellExecute = false };
        psi.ArgumentList.Add(BrowserExtensionParser.ExtensionsPage(browser));
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// The "before" snapshot of a running trace. It is null when no trace is running.
    /// </summary>
    private FootprintSnapshot? _traceBefore;
    /// <summary>
    /// Program keys installed when the trace started. Stopping the trace compares against them to
    /// find the new program.
    /// </summary>
    private HashSet<string> _traceAppKeysBefore = [];

    /// <summary>
    /// Toggles start, stop and cancel together. Cancel uses this property directly as its
    /// CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTraceCommand), nameof(StopTraceCommand), nameof(CancelTraceCommand))]
    private bool _isTracing;

    /// <summary>
    /// True while either snapshot is being taken. It blocks starting another trace and stopping
    /// this one.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTraceCommand))]
    private bool _isCapturing;

    [ObservableProperty]
    private string _traceName = "";

    [ObservableProperty]
    private string _traceStatus = "No trace is running. Start one, install the program, then stop the trace.";

    [ObservableProperty]
    private TraceRow? _selectedTrace;

    public ObservableCollection<TraceRow> Traces { get; } = [];

    public ObservableCollection<FootprintItem> TraceItems { get; } = [];

    partial void OnSelectedTraceChanged(TraceRow? value)
    {
        TraceItems.Clear();
        if (value == null) return;
        // File items are left out of the list, and at most 2000 of the rest are shown.
        foreach (var item in value.Snapshot.Items.Where(i => i.Kind != FootprintKind.File).Take(2000))
            TraceItems.Add(item);
    }

    private void LoadTraces()
    {
        Traces.Clear();
        // Shows up to 50 stored snapshots of the "trace" kind.
        foreach (var s in _store.ListSnapshots("trace", 50))
            Traces.Add(new TraceRow(s));
    }

    private bool CanStartTrace() => !IsTracing && !IsCapturing;

    [RelayCommand(CanExecute = nameof(CanStartTrace))]
    private async Task StartTraceAsync()
    {
        IsCapturing = true;
        TraceStatus = "Taking the first snapshot (read-only; about 10 seconds)…";
        try
        {
            // The inventory is read first, so the "before" key set reflects what is installed now.
            await EnsureLoadedAsync();
            _traceAppKeysBefore = _all.Select(r => r.App.Key)
                                      .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _traceBefore = await TraceCollector.CaptureAsync("before");
            // Set only after the first snapshot succeeds. A failed capture leaves no trace
            // running.
            IsTracing = true;
            TraceStatus = "Tracing. Install the program now (this app does not install " +
                          "anything), then press Stop trace. Closing the app discards the trace.";
            _history.Audit("User", "InstallTraceStarted", new { _traceBefore.Items.Count });
        }
        catch (Exception ex)
        {
            TraceStatus = "Could not take the snapshot: " + ex.Message;
            ErrorLog.Write("TraceStart", ex);
        }
        finally { IsCapturing = false; }
    }

    private bool CanStopTrace() => IsTracing && !IsCapturing;

    [RelayCommand(CanExecute = nameof(CanStopTrace))]
    private async Task StopTraceAsync()
    {
        IsCapturing = true;
        TraceStatus = "Taking the second snapshot and comparing (read-only)…";
        // Kept here, because a cancel while this stop captures clears the field.
        var before = _traceBefore!;
        try
        {
            var after = await TraceCollector.CaptureAsync("after");
            // Rereads the inventory, so a freshly installed program shows up in `_all`.
            await RefreshAsync();
            var newApps = _all.Where(r => !_traceAppKeysBefore.Contains(r.App.Key)).ToList();
            // Exactly one new program ties the trace to that program's key, so its later leftover
            // scans find it. Zero or several new programs get a random "trace:" key instead.
            var appKey = newApps.Count == 1 ? newApps[0].App.Key : "trace:" + Guid.NewGuid().ToString("N");
            // The name comes from the one new program, otherwise from the user's text, otherwise
            // "Unnamed install".
            var name = newApps.Count == 1 ? newApps[0].Name
                : string.IsNullOrWhiteSpace(TraceName) ? "Unnamed install" : TraceName.Trim();
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Builds the comparison and adds file items on the thread pool, excluding nothing
            // itself but passing the Windows folder to the builder.
            var snapshot = await Task.Run(() => TraceCollector.AddFiles(
                InstallTrace.Build(before, after, appKey, name, windows)));
            _store.SaveSnapshot(snapshot);
            _history.Audit("User", "InstallTraceStopped", new { name, Items = snapshot.Items.Count });
            IsTracing = false;
            _traceBefore = null;
            LoadTraces();
            // Reloads the list and selects the trace just saved, matched by its key.
            SelectedTrace = Traces.FirstOrDefault(t => t.Snapshot.AppKey == appKey);
            TraceStatus = newApps.Count == 1
                ? $"Recorded {InstallTrace.Describe(snapshot)} for {name}. " +
                  "A later leftover scan will offer exactly these."
                : $"Recorded {InstallTrace.Describe(snapshot)} as \"{name}\". " +
                  $"{(newApps.Count == 0 ? "No new program appeared in the installed list" : $"{newApps.Count} new programs appeared")}, " +
                  "so this trace is not tied to one program.";
        }
        catch (Exception ex)
        {
            TraceStatus = "Could not finish the trace: " + ex.Message;
            ErrorLog.Write("TraceStop", ex);
        }
        finally
        {
            IsCapturing = false;
            StopTraceCommand.NotifyCanExecuteChanged();
            StartTraceCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Discards only the stored "before" snapshot and the state. Nothing was written for the trace,
    /// so nothing needs undoing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsTracing))]
    private void CancelTrace()
    {
        _traceBefore = null;
        IsTracing = false;
        TraceStatus = "Trace discarded. Nothing was recorded.";
    }

    /// <summary>Trace candidates are always checked against what is on the
    /// disk now: a trace from an older version may list a folder that has
    /// since been used again by another program, and a candidate that has
    /// gone is simply not shown.</summary>
    private IReadOnlyList<LeftoverCandidate> TraceCandidates(InstalledApp app,
        LeftoverInputs inputs)
    {
        // Uses only the newest trace for the app key; with no trace the result is empty. Runs
        // inside `Task.Run` from the leftover scan.
        var snap = _store.LatestSnapshot(app.Key, "trace");
        return snap == null ? [] : InstallTrace.Candidates(snap,
            TraceCollector.StillPresent, inputs.WindowsDir, inputs.SystemRoots);
    }

    /// <summary>
    /// Quarantined folders are kept under the app's data directory, in a "quarantine" folder.
    /// </summary>
    private readonly QuarantineStore _quarantine = new(Path.Combine(AppInfo.DataDirectory, "quarantine"));

    private UninstallRunner? _runner;
    /// <summary>
    /// Created on first use and reused for every later uninstall.
    /// </summary>
    private UninstallRunner Runner => _runner ??= new UninstallRunner(_discovery);

    /// <summary>
    /// Null means no preview has been made for the current selection. The selection handler resets
    /// it.
    /// </summary>
    [ObservableProperty]
    private UninstallPlan? _plan;

    [ObservableProperty]
    private bool _quietUninstall;

    [ObservableProperty]
    private bool _isUninstalling;

    [ObservableProperty]
    private string _uninstallStatus = "";

    [ObservableProperty]
    private ScanLevel _scanLevel;

    [ObservableProperty]
    private bool _isScanning;

    /// <summary>
    /// The app of the latest leftover scan. Quarantine uses it for the app name and to attach moved
    /// items to that app's receipt, even after the program has left `_all`.
    /// </summary>
    private InstalledApp? _scanApp;

    public ObservableCollection<LeftoverItem> Leftovers { get; } = [];

    public ObservableCollection<QuarantineRecord> Quarantined { get; } = [];

    public IReadOnlyList<Choice<ScanLevel>> ScanLevelChoices { get; } =
    [
        new(ScanLevel.Safe, "Safe"),
        new(ScanLevel.Moderate, "Moderate"),
        new(ScanLevel.Advanced, "Advanced")
    ];

    /// <summary>
    /// The plan text and the uninstall command both depend on the plan, so both are refreshed.
    /// </summary>
    partial void OnPlanChanged(UninstallPlan? value)
    {
        OnPropertyChanged(nameof(PlanText));
        UninstallCommand.NotifyCanExecuteChanged();
    }

    partial void OnQuietUninstallChanged(bool value)
    {
        // Replans only when a preview is already shown, so the dry-run text follows the quiet
        // switch.
        if (Selected != null && Plan != null)
            Plan = UninstallPlanner.Plan(Selected.App, value);
    }

    partial void OnScanLevelChanged(ScanLevel value) => OnPropertyChanged(nameof(ScanLevelHelp));

    /// <summary>
    /// Steps are numbered from 1. For example, two steps and one warning read "1. …", "2. …", then
    /// "Care:" followed by "• …".
    /// </summary>
    public string PlanText => Plan == null ? "" : !Plan.CanRun
            ? "Not offered: " + Plan.BlockedReason
            : "Dry run (nothing has been changed):\n" +
              string.Join("\n", Plan.Steps.Select((s, i) => $"{i + 1}. {s}")) +
              (Plan.Warnings.Count > 0 ? "\n\nCare:\n" + string.Join("\n", Plan.Warnings.Select(w => "• " + w)) : "");

    private void InitUninstall() { }

    /// <summary>
    /// Also used by Find leftovers. A program must be selected and no uninstall may be running.
    /// </summary>
    private bool CanPreview() => Selected != null && !IsUninstalling;

    [RelayCommand(CanExecute = nameof(CanPreview))]
    private void PreviewUninstall()
    {
        Plan = UninstallPlanner.Plan(Selected!.App, QuietUninstall);
        // The audit records whether the planner offered the plan.
        _history.Audit("User", "UninstallPreviewed", new { Selected!.Name, Plan.CanRun });
    }

    private bool CanUninstall() => Selected != null && !IsUninstalling;

    /// <summary>
    /// Depends only on the change switch. Which ticked items can actually move is decided per item
    /// inside the command.
    /// </summary>
    private bool CanQuarantine() => ChangesEnabled;

    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private async Task UninstallAsync()
    {
        // Reuses the shown preview, which already tracks the quiet switch; otherwise a plan is
        // made and shown now.
        var plan = Plan ?? (Plan = UninstallPlanner.Plan(Selected!.App, QuietUninstall));
        var app = plan.App;
        // Checked before the change switch, so the blocked reason is shown even when changes are
        // off.
        if (!plan.CanRun)
        {
            UninstallStatus = app.Name + " cannot be uninstalled from here: " + plan.BlockedReason
                              + " Use \"Find leftovers\" or open Windows Apps settings instead.";
            return;
        }
        if (!ChangesEnabled)
        {
            UninstallStatus = "Uninstall is switched off in this build until it has " +
                              "been tested in a throw-away virtual machine. Nothing was changed. " +
                              "The plan above shows exactly what would run.";
            return;
        }
        // Cancel is the default button, so pressing Enter does not start the uninstall.
        if (MessageBox.Show(
                $"Remove {app.Name}?\n\n{PlanText}\n\nThe app's own uninstaller does the removal. " +
                "Anything it deletes is not recoverable from here.",
                "Confirm uninstall", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;

        IsUninstalling = true;
        UninstallCommand.NotifyCanExecuteChanged();
        UninstallStatus = "Running the uninstaller for " + app.Name + "… (it may show its own window or a UAC prompt)";
        try
        {
            var outcome = await RunOneAsync(plan);
            UninstallStatus = outcome.Message;
            // A reread and a leftover scan follow only a verified removal. The scan uses the app
            // data from the plan, because the row has gone.
            if (outcome.VerifiedGone)
            {
                await RefreshAsync();
                await ScanLeftoversAsync(app);
            }
        }
        catch (Exception ex)
        {
            UninstallStatus = "Uninstall failed: " + ex.Message;
        }
        finally
        {
            IsUninstalling = false;
            UninstallCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Runs one plan with its before/after snapshot and receipt.
    /// A snapshot failure is logged and does not stop the uninstall.</summary>
    private async Task<UninstallOutcome> RunOneAsync(UninstallPlan plan)
    {
        var app = plan.App;
        FootprintSnapshot? before = null;
        try
        {
            // The "before" snapshot is saved on its own, so it survives even if the uninstall
            // throws.
            before = await _footprints.CollectAsync(app, "before-uninstall",
                true, _all.Select(r => r.App).ToList());
            _store.SaveSnapshot(before);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("UninstallSnapshot", ex);
        }
        // Runs whether or not the snapshot succeeded.
        var outcome = await Runner.RunAsync(plan, QuietUninstall);
        // Status is "Verified", "Unverified" (started but still present) or "NotStarted". The
        // returned hash links the "after" snapshot and the receipt to this entry.
        var entryHash = _history.RecordOperation("Uninstall", app.Name,
            outcome.VerifiedGone ? "Verified" : outcome.Started ? "Unverified" : "NotStarted",
            outcome.Message, outcome.ExitCode, "AppUninstall",
            new { app.Name, app.Publisher, app.Version, app.Key, app.InstallLocation,
                  app.UninstallString, app.MsiProductCode, app.PackageFullName },
            new { outcome.VerifiedGone },
            false,
            new { Quiet = QuietUninstall, plan.Command.Kind, outcome.RestartNeeded });
        FootprintDiff? diff = null;
        // The "after" snapshot needs a "before" to compare with, and an uninstaller that actually
        // started.
        if (before != null && outcome.Started)
        {
            try
            {
                // The uninstalled app is left out of the installed list passed to the collector.
                var after = await _footprints.CollectAsync(app, "after-uninstall",
                    true, _all.Select(r => r.App)
                              .Where(a => a.Key != app.Key).ToList());
                _store.SaveSnapshot(after, entryHash);
                diff = Footprints.Diff(before, after);
            }
            catch (Exception ex)
            {
                ErrorLog.Write("UninstallSnapshot", ex);
            }
        }
        // A receipt is saved for every run, including runs that never started. The counts are zero
        // when no "before" snapshot exists.
        var receipt = new UninstallReceipt(
            Id: Guid.NewGuid().ToString("N"),
            OperationId: entryHash,
            AppKey: app.Key, AppName: app.Name, Publisher: app.Publisher, Version: app.Version,
            Mode: ReceiptBuilder.ModeFor(plan, QuietUninstall),
            At: DateTimeOffset.Now,
            ExitCode: outcome.ExitCode,
            Started: outcome.Started,
            VerifiedGone: outcome.VerifiedGone,
            RestartNeeded: outcome.RestartNeeded,
            Message: outcome.Message,
            Diff: diff,
            FilesBefore: before?.Count(FootprintKind.File) ?? 0,
            BytesBefore: before?.TotalFileBytes ?? 0,
            LeftoversMoved: [],
            RestorePoint: null,
            AuditSeq: _history.ReadAudit(1).FirstOrDefault()?.Seq);
        _store.SaveReceipt(receipt);
        // Rereads the receipts so the new one appears in the Receipts tab.
        RefreshReceipts();
        return outcome;
    }

    /// <summary>Forced removal and uninstalling through the elevated helper
    /// stay disabled until they have been tested in a throw-away virtual
    /// machine.</summary>
    private static bool VmPendingOnly() => false;

    [RelayCommand(CanExecute = nameof(VmPendingOnly))]
    private void ForcedRemoval()
    {
    }

    [RelayCommand(CanExecute = nameof(VmPendingOnly))]
    private void HelperUninstall()
    {
    }

    /// <summary>
    /// Needs the change switch, at least one tick and no uninstall running.
    /// </summary>
    private bool CanUninstallBatch() => ChangesEnabled && CheckedCount > 0 && !IsUninstalling;

    [RelayCommand(CanExecute = nameof(CanUninstallBatch))]
    private async Task UninstallBatchAsync()
    {
        // Checked again, because the switch is read live rather than cached in the command state.
        if (!ChangesEnabled) return;
        var chosen = _all.Where(r => r.IsChecked).ToList();
        // Plans are made fresh from the ticks with the current quiet setting, regardless of any
        // single-program preview.
        var plans = chosen.Select(r => UninstallPlanner.Plan(r.App, QuietUninstall)).ToList();
        var blocked = plans.Where(p => !p.CanRun).ToList();
        if (MessageBox.Show(
                $"Remove {plans.Count - blocked.Count} program(s), one after another?\n\n" +
                string.Join("\n", plans.Where(p => p.CanRun).Select(p => "• " + p.App.Name)) +
                (blocked.Count > 0 ? "\n\nSkipped (not offered):\n" +
                                     string.Join("\n", blocked.Select(p => "• " + p.App.Name + ": " + p.BlockedReason)) : "") +
                "\n\nEach program's own uninstaller runs and must be verified gone before the next one starts.",
                "Confirm batch uninstall", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        IsUninstalling = true;
        UninstallBatchCommand.NotifyCanExecuteChanged();
        UninstallCommand.NotifyCanExecuteChanged();
        var ok = 0;
        try
        {
            // Runs one plan at a time and stops at the first program not verified gone. The
            // programs after it are not attempted.
            foreach (var plan in plans.Where(p => p.CanRun))
            {
                // For example, the second of three runnable plans shows "Batch 2/3".
                UninstallStatus = $"Batch {ok + 1}/{plans.Count - blocked.Count}: running the uninstaller for {plan.App.Name}…";
                var o = await RunOneAsync(plan);
                if (!o.VerifiedGone)
                {
                    UninstallStatus = "Batch stopped at " + plan.App.Name + ": " + o.Message;
                    break;
                }
                ok++;
            }
            // Only a full run overwrites the status. After a stop, the "Batch stopped at …"
            // message stays. With every plan blocked, 0 equals 0 and the finished message reports
            // 0 programs.
            if (ok == plans.Count - blocked.Count)
                UninstallStatus = $"Batch finished: {ok} program(s) removed and verified. " +
                                  "Receipts are in the Receipts tab.";
            // Rereads after both a full run and a stop, so removed programs leave the list and
            // their ticks go with them.
            await RefreshAsync();
        }
        finally
        {
            IsUninstalling = false;
            UninstallBatchCommand.NotifyCanExecuteChanged();
            UninstallCommand.NotifyCanExecuteChanged();
        }
    }

    public string ScanLevelHelp => ScanLevel switch
    {
        ScanLevel.Safe => "Safe: the install folder the installer recorded, the program's own registry key, and shortcuts whose target is gone.",
        ScanLevel.Moderate => "Moderate: Safe, plus folders named like the program under AppData and ProgramData, and services and scheduled tasks that run from the removed folder.",
        _ => "Advanced: Moderate, plus registry values that mention the removed folder. Each is shown with its exact value; check shared keys by hand."
    };

    private async Task ScanLeftoversAsync(InstalledApp app)
    {
        // Remembered so quarantine can name the app and update its receipt after the row has gone.
        _scanApp = app;
        IsScanning = true;
        Leftovers.Clear();
        UninstallStatus = $"Scanning for leftovers of {app.Name} ({ScanLevel}, read-only)…";
        try
        {
            // Inputs are gathered against the full installed list at the chosen level.
            LeftoverInputs inputs = await LeftoverGatherer.GatherAsync(app,
                _all.Select(r => r.App).ToList(), ScanLevel);
            var found = LeftoverRules.Evaluate(inputs, ScanLevel).ToList();
            // Trace candidates are added only when no rule finding has the same kind and target,
            // compared without regard to case; rule findings win.
            var traced = await Task.Run(() => TraceCandidates(app, inputs));
            foreach (var c in traced)
                if (!found.Any(f => f.Kind == c.Kind &&
                                    f.Target.Equals(c.Target, StringComparison.OrdinalIgnoreCase)))
                    found.Add(c);
            foreach (var c in found) Leftovers.Add(new LeftoverItem(c));
            // If the app is still in `_all`, it is still installed, and the status warns that its
            // own files are listed.
            var removable = _all.Any(r => r.App.Key.Equals(app.Key, StringComparison.OrdinalIgnoreCase));
            UninstallStatus = (found.Count == 0 ? "No leftovers found at this level." :
                $"Found {found.Count} item(s), 0 ticked. Nothing has been changed.") +
                (traced.Count > 0 ? $" {traced.Count} come from the install trace." : "") +
                (removable ? " This program is still installed, so its own files are listed too: scan after uninstalling." : "");
            _history.Audit("User", "LeftoverScan", new { app.Name, ScanLevel = ScanLevel.ToString(), found.Count });
        }
        catch (Exception ex)
        {
            UninstallStatus = "The leftover scan failed: " + ex.Message;
            ErrorLog.Write("LeftoverScan", ex);
        }
        finally
        {
            IsScanning = false;
            // Refreshes the quarantine command now that the leftover list has changed.
            QuarantineSelectedCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Shares `CanPreview`: a selection is needed and no uninstall may be running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPreview))]
    private Task FindLeftoversAsync() => ScanLeftoversAsync(Selected!.App);

    [RelayCommand(CanExecute = nameof(CanQuarantine))]
    private async Task QuarantineSelectedAsync()
    {
        // Checked again, because the command's CanExecute may be stale.
        if (!ChangesEnabled) return;
        var ok = 0;
        var errors = new List<string>();
        var moved = new List<string>();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Falls back to the selected program's name, then to an empty string.
        var appName = _scanApp?.Name ?? Selected?.Name ?? "";
        // Takes a copy of the list first, because successful items are removed from `Leftovers`
        // inside the loop.
        foreach (var item in Leftovers.Where(x => x.IsSelected && x.CanSelect).ToList())
        {
            var c = item.Candidate;
            try
            {
                // Only folders routed to quarantine are moved, and they can be restored later.
                if (c.Route == RemovalRoute.Quarantine && c.Kind == LeftoverKind.Folder)
                {
                    var rec = _quarantine.Move(c.Target, appName, windows);
                    moved.Add(c.Target);
                    _history.RecordOperation("Quarantine", c.Target, "Done",
                        "Moved to quarantine", null, "FolderMoved",
                        new { c.Target }, new { rec.StoredPath }, true,
                        new { rec.Id });
                }
                else if (c.Route == RemovalRoute.ExportThenDelete && c.Kind == LeftoverKind.RegistryKey)
                {
                    // The key is exported to a file under the data directory before deletion. A
                    // failed removal is recorded as an error and the item stays listed.
                    var (removed, message, exportFile) = await RegistryRemoval.ExportThenDeleteAsync(
                        c.Target, System.IO.Path.Combine(AppInfo.DataDirectory, "registry-exports"));
                    if (!removed) { errors.Add(c.Target + ": " + message); continue; }
                    moved.Add(c.Target + " (exported to " + exportFile + ")");
                    _history.RecordOperation("RegistryKeyRemoved", c.Target, "Done",
                        message, null, "RegistryKeyDeleted",
                        new { c.Target, exportFile }, null, true,
                        new { exportFile });
                }
                else
                {
                    // Any other kind or route is refused and left in the list.
                    errors.Add(c.Target + ": not removable in this build");
                    continue;
                }
                // Only items actually removed leave the list and count as done.
                Leftovers.Remove(item);
                ok++;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                       or InvalidOperationException)
            {
                // An access error gets a fixed message about administrator rights. Other errors
                // show their own message.
                errors.Add(c.Target + ": " + (ex is UnauthorizedAccessException
                    ? "needs administrator rights (the helper does not do this yet)"
                    : ex.Message));
            }
        }
        // Moved items are added to the receipt of the scanned app's key. Nothing is added without
        // a scan app.
        if (moved.Count > 0 && _scanApp != null)
            _store.AddLeftoversToReceipt(_scanApp.Key, moved);
        RefreshReceipts();
        // Rereads quarantine so newly moved folders appear with their sizes.
        RefreshQuarantine();
        UninstallStatus = $"{ok} item(s) removed (folders to quarantine, registry keys exported first)." +
            (errors.Count > 0 ? " Not done: " + string.Join("; ", errors) : "");
    }

    [RelayCommand]
    private void RestoreQuarantined(QuarantineRecord? rec)
    {
        // A null command parameter does nothing.
        if (rec == null) return;
        try
        {
            _quarantine.Restore(rec);
            _history.Audit("User", "QuarantineRestored", new { rec.OriginalPath });
            UninstallStatus = "Restored " + rec.OriginalPath;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            UninstallStatus = "Could not restore: " + ex.Message;
        }
        // Rereads after both success and failure, so the list matches what is on disk.
        RefreshQuarantine();
    }

    private void RefreshQuarantine()
    {
        // Rebuilding the records also rebuilds the rows, and starts a fresh size measurement for
        // each one.
        Quarantined.Clear();
        foreach (var r in _quarantine.List()) Quarantined.Add(r);
        RefreshQuarantineRows();
    }
}
