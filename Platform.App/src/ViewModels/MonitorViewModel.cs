/*
 * Drives a live activity page: a background loop samples the system and its processes off the UI
 * thread, then on the UI thread updates five tiles and merges the process rows into a collection
 * that a filtered view and an incremental sort keep in order. Selecting a row loads its signer,
 * command line and parent, and a protection decision that gates the three end commands. Ending a
 * process passes pid and start time to the task controller and records the result in the history
 * store. A separate read-only service list loads on demand. The loop starts on navigation to the
 * page and is cancelled on navigation away.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Core.Diagnostics;
using Platform.Core.Monitoring;
using Platform.Data;
using Platform.Windows;

namespace Platform.App.ViewModels;

/// <summary>The live activity monitor: tiles, a sortable process table, a read-only service list
/// and the ending workflow for running processes.</summary>
public sealed partial class MonitorViewModel : PageViewModel
{
    public override string Title => "Live Monitor";

    public ObservableCollection<ProcessRow> Processes { get; } = [];
    public ObservableCollection<Tile> Tiles { get; } = [];
    /// <summary>
    /// Default view over Processes; the constructor gives it a name-or-title filter, and
    /// OnFilterChanged refreshes it.
    /// </summary>
    public System.ComponentModel.ICollectionView ProcessView { get; }

    private readonly HistoryStore _history;
    private readonly ProcessSampler _sampler = new();
    private readonly SignatureVerifier _signatures = new();
    private readonly ServiceReader _services = new();
    /// <summary>
    /// Rows by pid, kept in step with Processes so each sample can update existing rows in place
    /// instead of rebuilding the table.
    /// </summary>
    private readonly Dictionary<int, ProcessRow> _rows = [];
    /// <summary>
    /// Both start with rules that lack the security products' paths and are replaced once by the
    /// background task in the constructor.
    /// </summary>
    private ProtectionRules _rules;
    private TaskController _tasks;
    /// <summary>
    /// Completes when the full rules exist; LoadDetailsAsync awaits it before making any decision.
    /// </summary>
    private readonly Task _rulesRead;
    /// <summary>
    /// Non-null while a sampling loop runs, so a second navigation to the page does not start
    /// another loop.
    /// </summary>
    private CancellationTokenSource? _loop;

    /// <summary>
    /// Choices of sampling interval; IntervalSeconds is read again at each wait, so a change
    /// applies from the next delay.
    /// </summary>
    public int[] Intervals { get; } = [1, 2, 5];

    [ObservableProperty] private int _intervalSeconds = 2;
    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private string _overhead = "";
    [ObservableProperty] private string _status = "Live view of what is running. Reading only; ending a task always asks first.";

    // --- Service control -------------------------------------------------
    public ObservableCollection<ServiceRow> Services { get; } = [];
    public System.ComponentModel.ICollectionView ServiceView { get; }
    [ObservableProperty] private string _serviceFilter = "";
    [ObservableProperty] private string _servicesStatus = "";

    partial void OnServiceFilterChanged(string value) => ServiceView.Refresh();

    [RelayCommand]
    private async Task LoadServicesAsync()
    {
        ServicesStatus = "Reading services…";
        try
        {
            // The list is cleared only after a successful read, so a failed read leaves the
            // previous services on screen.
            var rows = await _services.ReadAsync();
            Services.Clear();
            foreach (var r in rows) Services.Add(r);
            // Running is counted by exact match of the State text "Running".
            ServicesStatus = $"{rows.Count} services · {rows.Count(s => s.State == "Running")} running · read-only. Start, stop and startup-type changes arrive with the administrator helper (milestone 4); Windows will prefer Manual over Disabled.";
        }
        catch (Exception ex) { ServicesStatus = "Could not read services: " + ex.Message; }
    }

    // --- Detail panel ----------------------------------------------------
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ClosePoliteCommand), nameof(EndTaskCommand), nameof(EndTreeCommand))]
    [ObservableProperty] private ProcessRow? _selected;
    /// <summary>
    /// Decision, like Selected and IsActing, feeds CanAct, so changing it re-evaluates whether the
    /// three end commands are enabled.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ClosePoliteCommand), nameof(EndTaskCommand), nameof(EndTreeCommand))]
    [ObservableProperty] private ProtectionDecision? _decision;
    [ObservableProperty] private string? _selectedSigner;
    [ObservableProperty] private string? _selectedCommandLine;
    [ObservableProperty] private string? _selectedParent;
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ClosePoliteCommand), nameof(EndTaskCommand), nameof(EndTreeCommand))]
    [ObservableProperty] private bool _isActing;

    public MonitorViewModel(HistoryStore history)
    {
        _history = history;
        _rules = new ProtectionRules(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        _tasks = new TaskController(_rules, _signatures);
        // Apply pushes to Tiles by index 0 to 4, so these must stay in this order.
        Tiles.Add(new Tile("CPU", 100));
        Tiles.Add(new Tile("Memory", 100));
        Tiles.Add(new Tile("Disk", 100));
        Tiles.Add(new Tile("Network", 0)); // no fixed ceiling
        Tiles.Add(new Tile("GPU", 100));
        var view = (ListCollectionView)CollectionViewSource.GetDefaultView(Processes);
        // An empty filter shows every row; otherwise name or title must contain it, ignoring case,
        // and a row with a null title can match only by name.
        view.Filter = o => o is ProcessRow r && (Filter.Length == 0 || r.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase) || (r.Title?.Contains(Filter, StringComparison.OrdinalIgnoreCase) ?? false));
        ProcessView = view;

        ServiceView = CollectionViewSource.GetDefaultView(Services);
        // Matches either the display name or the service name, ignoring case.
        ServiceView.Filter = o => o is ServiceRow r && (ServiceFilter.Length == 0 || r.DisplayName.Contains(ServiceFilter, StringComparison.OrdinalIgnoreCase) || r.Name.Contains(ServiceFilter, StringComparison.OrdinalIgnoreCase));

        // Security products' install paths are read off the UI thread and the rules replaced
        // once they are known.
        _rulesRead = Task.Run(() =>
        {
            var protectedPaths = SecurityProducts.Paths();
            _rules = new ProtectionRules(Environment.GetFolderPath(Environment.SpecialFolder.Windows), protectedPaths);
            _tasks = new TaskController(_rules, _signatures);
        });
    }

    public override Task OnNavigatedToAsync()
    {
        // Repeated navigation to the page keeps the existing loop.
        if (_loop is not null) return Task.CompletedTask;
        _loop = new CancellationTokenSource();
        // Not awaited; the loop runs until the token is cancelled.
        _ = RunLoopAsync(_loop.Token);
        return Task.CompletedTask;
    }

    public override Task OnNavigatedFromAsync()
    {
        // Cancelling ends the loop through the OperationCanceledException handler or through
        // DelaySafe returning and the while condition failing.
        _loop?.Cancel();
        _loop?.Dispose();
        _loop = null;
        return Task.CompletedTask;
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        while (!ct.IsCancellationRequested)
        {
            // Sampling runs off the UI thread; building rows and tile points back on it.
            MonitorSnapshot snap;
            // If the token is already cancelled, Task.Run throws OperationCanceledException and
            // the loop ends quietly.
            try { snap = await Task.Run(_sampler.Sample, ct); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                Status = "Sampling failed: " + ex.Message;
                // A failed sample still waits the normal interval before retrying, so a persistent
                // error does not spin.
                await DelaySafe(ct);
                continue;
            }
            // Only the cadence depends on the window state; see DelaySafe.
            try { await dispatcher.InvokeAsync(() => Apply(snap)); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { Status = "Could not show the latest sample: " + ex.Message; }
            // Rows and tiles are only touched inside Apply on the dispatcher, keeping collection
            // changes on the UI thread.
            await DelaySafe(ct);
        }
    }

    private static readonly TimeSpan BackgroundInterval = TimeSpan.FromSeconds(5);

    /// <summary>Waits the selected interval; while the main window is minimised it keeps waiting,
    /// and while it is not active the wait stretches to the five-second background rate.</summary>
    private async Task DelaySafe(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(IntervalSeconds), ct);
            // Sleep in small slices so a change of window state takes effect promptly.
            var waited = TimeSpan.FromSeconds(IntervalSeconds);
            while (!ct.IsCancellationRequested)
            {
                // Window state is read on the UI thread; without a main window the tuple counts as
                // visible and active, so the wait ends at once.
                var (hidden, active) = System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = System.Windows.Application.Current.MainWindow;
                    if (window is null) return (false, true);
                    return (hidden: window.WindowState == System.Windows.WindowState.Minimized, active: window.IsActive);
                });
                // Example at a 2 s interval with the window inactive but not minimised: waited
                // goes 2, 3, 4, 5 s and the loop breaks at 5 s. At a 5 s interval it breaks at
                // once; while minimised it never breaks, whatever has been waited.
                if (!hidden && (active || waited >= BackgroundInterval)) break;
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                waited += TimeSpan.FromSeconds(1);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Apply(MonitorSnapshot snap)
    {
        var s = snap.System;
        // Share of memory in use, e.g. 16 GiB total and 4 GiB available gives (1 - 0.25) * 100 =
        // 75; a zero total shows 0 instead of dividing by zero.
        var memUsed = s.MemTotal == 0 ? 0d : (1 - (double)s.MemAvailable / s.MemTotal) * 100;

        Tiles[0].Push(s.CpuPercent, $"{s.CpuPercent:0}%", $"{s.ProcessCount} processes");
        Tiles[1].Push(memUsed, $"{memUsed:0}%", $"{Format.Bytes(s.MemTotal - s.MemAvailable)} of {Format.Bytes(s.MemTotal)} · committed {Format.Bytes(s.CommitTotal)} of {Format.Bytes(s.CommitLimit)}");
        Tiles[2].Push(s.DiskActivePercent, $"{s.DiskActivePercent:0}%", $"read {Format.Bytes((long)s.DiskReadBytesPerSec)}/s · write {Format.Bytes((long)s.DiskWriteBytesPerSec)}/s");
        var net = s.NetSendBytesPerSec + s.NetReceiveBytesPerSec;
        Tiles[3].Push(net, $"{Format.Bytes((long)net)}/s", $"send {Format.Bytes((long)s.NetSendBytesPerSec)}/s · receive {Format.Bytes((long)s.NetReceiveBytesPerSec)}/s");
        // Without GPU counters the tile is pushed 0 but labelled n/a.
        Tiles[4].Push(s.GpuPercent ?? 0, s.GpuPercent.HasValue ? $"{s.GpuPercent:0}%" : "n/a", s.GpuPercent.HasValue ? "busiest engine per process, as in Task Manager" : "GPU counters not available on this PC");

        Overhead = $"This monitor is using {s.SamplerCpuPercent:0.0}% CPU (sampling every {IntervalSeconds} s). Per-app network use needs administrator rights and is not shown.";

        var live = new HashSet<int>();
        var added = new List<ProcessRow>();
        foreach (var p in snap.Processes)
        {
            live.Add(p.Pid);
            // A row is replaced when its pid is new or its start time differs, so a reused pid
            // belongs to a new row rather than inheriting the old one.
            if (!_rows.TryGetValue(p.Pid, out var row) || row.StartTime != p.StartTime)
            {
                if (row is not null) Processes.Remove(row);
                row = new ProcessRow(p.Pid, p.Name, p.StartTime);
                _rows[p.Pid] = row;
                added.Add(row);
            }
            // Rows outside the virtualised window take the new values without raising change
            // notifications; RowRealized notifies when they scroll back in.
            row.Update(p, notify: row.IsRealized);
        }
        // ToList copies the dead keys first, because _rows is modified inside the loop.
        foreach (var dead in _rows.Keys.Where(k => !live.Contains(k)).ToList())
        {
            var gone = _rows[dead];
            _rows.Remove(dead);
            Processes.Remove(gone);
            // Clearing the selection of a vanished process also clears the detail panel through
            // OnSelectedChanged.
            if (ReferenceEquals(Selected, gone)) Selected = null;
        }
        // New rows are sorted among themselves and appended; Reorder then moves them into their
        // places.
        added.Sort(Compare);
        foreach (var r in added) Processes.Add(r);

        // Re-sort when processes were added or the periodic re-sort is due.
        if (added.Count > 0 || DateTime.UtcNow - _lastReorder >= ReorderEvery) Reorder();
    }

    public string SortKey => _sortKey;
    public bool SortDescending => _sortDescending;

    /// <summary>Sorts by a property name, toggling direction when re-selected; CPU, memory, disk
    /// and GPU start high-first, all other columns ascending.</summary>
    public void SortBy(string property)
    {
        // Choosing the current column again flips the direction; a new column starts descending
        // only for the four numeric columns.
        if (property == _sortKey) _sortDescending = !_sortDescending;
        else { _sortKey = property; _sortDescending = property is "Cpu" or "Memory" or "Disk" or "Gpu"; }
        Reorder();
    }

    private int Compare(ProcessRow a, ProcessRow b)
    {
        // Unknown keys, including "Name", fall back to comparing names ignoring case.
        int c = _sortKey switch
        {
            "Cpu" => a.Cpu.CompareTo(b.Cpu),
            "Memory" => a.Memory.CompareTo(b.Memory),
            "Disk" => a.Disk.CompareTo(b.Disk),
            "Gpu" => a.Gpu.CompareTo(b.Gpu),
            "Pid" => a.Pid.CompareTo(b.Pid),
            "Title" => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase),
            "Kind" => string.Compare(a.Kind, b.Kind, StringComparison.OrdinalIgnoreCase),
            _ => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
        };
        // Negating the column result gives the descending order; ties stay at 0.
        return _sortDescending ? -c : c;
    }

    // How often the table re-sorts itself; value updates alone never move rows.
    private static readonly TimeSpan ReorderEvery = TimeSpan.FromSeconds(6);

    /// <summary>Re-sorts by the current column, keeping ties where they are and moving only the
    /// rows that are out of place, so the list is not rebuilt.</summary>
    private void Reorder()
    {
        _lastReorder = DateTime.UtcNow;
        var n = Processes.Count;
        if (n < 2) return;
        // The current position breaks ties, so the sort is stable.
        var index = new Dictionary<ProcessRow, int>(n);
        // Each row's current position, used as the tie-breaker in the sort below.
        for (var i = 0; i < n; i++) index[Processes[i]] = i;
        var desired = Processes.ToList();
        desired.Sort((a, b) =>
        {
            var byColumn = Compare(a, b);
            return byColumn != 0 ? byColumn : index[a].CompareTo(index[b]);
        });
        // Positions before i are already correct, so desired[i] is always found at i or later and
        // a single Move puts it in place; rows already in place raise no change.
        for (var i = 0; i < n; i++)
            if (!ReferenceEquals(Processes[i], desired[i]))
                Processes.Move(Processes.IndexOf(desired[i]), i);
    }

    private string _sortKey = "Cpu";
    private bool _sortDescending = true;
    private DateTime _lastReorder;

    /// <summary>Called by the view when a row enters or leaves the virtualised window.</summary>
    public void RowRealized(ProcessRow row, bool realized)
    {
        // Apply reads this flag to decide whether a row raises notifications.
        row.IsRealized = realized;
        if (realized) row.NotifyChanged();
    }

    /// <summary>
    /// The end commands need a selection, a decision that allows ending, and no end already in
    /// progress.
    /// </summary>
    private bool CanAct() => Selected is not null && Decision is { CanEnd: true } && !IsActing;

    partial void OnSelectedChanged(ProcessRow? value)
    {
        // Clearing Decision disables the end commands until the details of the new selection have
        // loaded.
        Decision = null;
        SelectedSigner = null;
        SelectedCommandLine = null;
        SelectedParent = null;
        if (value is not null) _ = LoadDetailsAsync(value);
    }

    partial void OnFilterChanged(string value) => ProcessView.Refresh();

    private async Task LoadDetailsAsync(ProcessRow row)
    {
        var pid = row.Pid;
        // Decisions wait for the rules that know the security products' paths.
        await _rulesRead;
        // Identity and details are read together off the UI thread.
        var (identity, details) = await Task.Run(() => (_tasks.Identify(pid), TaskController.Details(pid)));
        // If the selection changed during the awaits, these results belong to another row and are
        // dropped.
        if (!ReferenceEquals(Selected, row)) return;
        Decision = _rules.Evaluate(identity);
        SelectedSigner = identity.Signature.State switch
        {
            SignatureState.Valid => "Signed by " + (identity.Signature.Signer ?? "unknown") + (identity.Signature.CatalogSigned ? " (Windows catalog)" : ""),
            SignatureState.Unsigned => "Not signed",
            SignatureState.Invalid => "Signature INVALID" + (identity.Signature.Signer is null ? "" : " (claims " + identity.Signature.Signer + ")"),
            _ => "Signature could not be checked",
        };
        SelectedCommandLine = details.CommandLine ?? "(not readable for this process)";
        // Shows the parent pid with its name from the current rows, e.g. "412 (name)", or "no
        // longer running" when that pid has no row; without a parent pid it shows "unknown".
        SelectedParent = details.ParentPid is { } pp ? $"{pp}{(_rows.TryGetValue(pp, out var parent) ? " (" + parent.Name + ")" : " (no longer running)")}" : "unknown";
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task ClosePoliteAsync() => EndAsync(EndMode.Polite);

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task EndTaskAsync() => EndAsync(EndMode.Force);

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task EndTreeAsync() => EndAsync(EndMode.Tree);

    private async Task EndAsync(EndMode mode)
    {
        // CanAct guarantees a selection, and a decision exists only after the rules were read, so
        // the full controller is in use here.
        var row = Selected!;
        // Without a start time the process cannot be identified precisely enough to end it.
        if (row.StartTime is null) return;

        // Forced ends ask first; a polite close leaves the decision to the program.
        if (mode != EndMode.Polite)
        {
            // Resolving child processes is pure I/O, so it stays off the UI thread.
            var children = mode == EndMode.Tree ? await Task.Run(() => TaskController.ChildPids(row.Pid)) : [];
            var target = mode == EndMode.Tree ? $"{row.Name} and {children.Count} child process(es)" : row.Name;
            // The default button is No, and any answer but Yes cancels before anything is ended.
            if (System.Windows.MessageBox.Show(
                $"End {target} (PID {row.Pid}) now?\n\nAny unsaved work in it will be lost. This cannot be undone; you can only start the program again.\n\nTip: \"Close politely\" lets the program save first.",
                "End task", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        }

        // IsActing disables all three end commands until the finally block resets it.
        IsActing = true;
        Status = mode == EndMode.Polite ? "Asking " + row.Name + " to close…" : "Ending " + row.Name + "…";
        try
        {
            var result = await _tasks.EndAsync(row.Pid, row.StartTime.Value, mode);
            Status = result.Message;
            // Logged as a change that cannot be reversed: Ended maps to "Succeeded", other
            // outcomes keep their names, and the row's state before the end is kept as the before
            // value.
            _history.RecordOperation(
                mode == EndMode.Polite ? "CloseApp" : mode == EndMode.Tree ? "EndProcessTree" : "EndTask",
                $"{row.Name} (PID {row.Pid})",
                result.Outcome == EndOutcome.Ended ? "Succeeded" : result.Outcome.ToString(),
                result.Outcome.ToString(),
                exitCode: null,
                changeKind: "ProcessEnded",
                before: new { pid = row.Pid, name = row.Name, path = row.Path, startTime = row.StartTime, memory = row.Memory, title = row.Title },
                after: null,
                reversible: false,
                detail: new { mode, endedPids = result.EndedPids, message = result.Message });
        }
        catch (Exception ex) { Status = "Could not end the task: " + ex.Message; }
        finally { IsActing = false; }
    }

    [RelayCommand]
    private void RevealSelected()
    {
        var path = Selected?.Path;
        // Rows without a known path do nothing; errors from the reveal are shown in a message box.
        if (path is null) return;
        try { SafeLauncher.RevealInExplorer(path); }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, Title); }
    }
}
