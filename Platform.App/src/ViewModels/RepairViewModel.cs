/*
 * Drives a Windows repair page: it builds a list of integrity checks and sends each one, on
 * request, to the broker helper. Three fixed checks are added at construction, and one online
 * file-system scan per ready fixed NTFS volume is added on the first navigation. Each helper
 * response is interpreted per tool, written onto its check row and saved in the history store. A
 * repair requires an earlier result and a Yes in the plan dialog; it then requests a restore
 * point, runs the repair, re-runs the same check and records both. IsBusy and the shared _cts
 * serialize these runs, and the network, crash and update commands fill their own collections
 * independently.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.Core.Diagnostics;
using Platform.Core.Repair;
using Platform.Broker.Contracts;
using Platform.Data;
using Platform.Windows;

namespace Platform.App.ViewModels;

/// <summary>Windows repair: read-only diagnostics plus the approved integrity checks (virtual-machine test pending).</summary>
public sealed partial class RepairViewModel : PageViewModel
{
    /// <summary>The helper, and the local history store.</summary>
    private readonly BrokerClient _broker;
    private readonly HistoryStore _history;

    /// <summary>Lets the user stop a running check early.</summary>
    private System.Threading.CancellationTokenSource? _cts;

    /// <summary>Blocks a second run while one is already going.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(RunCheckCommand), nameof(RunRepairCommand), nameof(CancelCommand))] private bool _isBusy;

    // Changes switched off by default until the whole UI path runs in a VM.
    public override string Title => "Windows Repair Centre";
    /// <summary>
    /// These four pass static flags straight through; this class raises no change notification for
    /// them, so a binding keeps whatever value it read.
    /// </summary>
    public bool ChangesEnabled => ChangeFlags.ChangesEnabled;
    public string ChangesOffReason => ChangeFlags.OffReason;
    /// <summary>
    /// CanRun reads this, but CanExecute is only re-queried when IsBusy changes, so a later change
    /// in helper availability does not refresh the buttons by itself.
    /// </summary>
    public bool HelperAvailable => BrokerClient.Available;
    public string HelperBlockedReason => BrokerClient.BlockedReason;

    // After cancelling, keep the UI busy until the helper confirms the operation has really stopped.
    private async Task<string> CancelledMessage(OperationCanceledException e)
    {
        // After a decline, Status already says so plainly; don't imply the helper retried.
        if (e.Message.StartsWith("You declined", StringComparison.Ordinal)) return e.Message;
        // Runs inside the caller's try, before its finally clears IsBusy, so the page stays busy
        // for the whole wait.
        Status = "Cancelling: waiting for the helper to stop the tool…";
        // Waits at most 20 seconds. A false result produces the message that tells the user to
        // look for the tool processes themselves.
        var cleanStop = await _broker.ConfirmStoppedAsync(TimeSpan.FromSeconds(20));
        return cleanStop
            ? "Cancelled. The helper stopped the running tool and closed. Run the check again to see the current state."
            : "Cancel was sent, but the helper has not closed after 20 seconds, so the tool may still be running. Check Task Manager for sfc.exe, dism.exe or chkdsk.exe before trying again.";
    }
    /// <summary>
    /// Each diagnostics object is created once and reused for every run of its command.
    /// </summary>
    private readonly NetworkDiagnostics _network = new();
    private readonly CrashInvestigator _crashes = new();
    private readonly UpdateDiagnostics _updates = new();

    /// <summary>Fixed checks first; one file-system scan per eligible NTFS volume follows.</summary>
    public ObservableCollection<IntegrityCheck> Checks { get; } = new();
    /// <summary>
    /// Guards OnNavigatedToAsync so the volume rows are appended only once per view model, not on
    /// every visit.
    /// </summary>
    private bool _drivesAdded;
    public ObservableCollection<CheckResult> NetworkResults { get; } = new();
    public ObservableCollection<CrashGroupDetail> CrashGroups { get; } = new();
    public ObservableCollection<CheckResult> UpdateResults { get; } = new();
    public ObservableCollection<UpdateHistoryItem> UpdateFailures { get; } = new();
    [ObservableProperty] private string? _networkStatus;
    [ObservableProperty] private string? _crashStatus;
    [ObservableProperty] private string? _updateStatus;

    [ObservableProperty] private string _status = "Integrity checks need administrator rights: Windows will ask once (UAC) and a small helper runs only the fixed checks listed here.";

    public RepairViewModel(BrokerClient broker, HistoryStore history)
    {
        _broker = broker;
        _history = history;
        // Fixed checks first; scans need no input.
        Checks.Add(new IntegrityCheck(BrokerOperation.DismCheckHealth, BrokerOperation.DismRestoreHealth,
            "Component store, quick check", "Reads the flag Windows keeps about damage to its component store (WinSxS), which SFC repairs from. Seconds."));
        // Both component-store checks share DismRestoreHealth as their repair, so either row can
        // offer the same repair.
        Checks.Add(new IntegrityCheck(BrokerOperation.DismScanHealth, BrokerOperation.DismRestoreHealth,
            "Component store, full scan", "Scans the whole component store for damage. Takes 5-20 minutes; the PC stays usable."));
        // Pairs the read-only SFC verify with the changing scan-now as its repair.
        Checks.Add(new IntegrityCheck(BrokerOperation.SfcVerifyOnly, BrokerOperation.SfcScanNow,
            "Protected system files", "Checks Windows system files against their known-good versions, without changing anything. 5-15 minutes."));
    }

    public override async Task OnNavigatedToAsync()
    {
        // The flag is set before the await, so a second navigation during enumeration returns at
        // once instead of adding the drives twice.
        if (_drivesAdded) return;   // drives don't change between visits; enumerate once
        _drivesAdded = true;
        // Enumerating drives can be slow on machines with network mappings; keep it off the UI thread.
        var volumes = await Task.Run(() => System.IO.DriveInfo.GetDrives()
            .Where(d => d.DriveType == System.IO.DriveType.Fixed)
            .Where(d => { try { return d.IsReady && d.DriveFormat == "NTFS"; } catch (System.IO.IOException) { return false; } })
            .Select(d => d.Name.TrimEnd('\\')).ToList());
        // Names arrive trimmed, e.g. "C:\" becomes "C:", and are passed as the Volume. The null
        // repair means CanRepair is never true for these rows.
        foreach (var c in volumes)
            Checks.Add(new IntegrityCheck(BrokerOperation.ChkdskScan, null,
                "File system on " + c, "Online file-system scan (CHKDSK /scan). It never takes the drive offline; if problems are found, the fix needs a restart and is not run from here.", c));
    }

    /// <summary>
    /// Also gates the commands while any run is in progress.
    /// </summary>
    private bool CanRun(IntegrityCheck? c) => !IsBusy && c is not null && HelperAvailable;
    /// <summary>
    /// A check must have a repair operation and a stored Last result before it can be repaired.
    /// Last is set by Show whatever the result state, including Healthy.
    /// </summary>
    private bool CanRepair(IntegrityCheck? c) => CanRun(c) && c?.Repair is not null && c.Last is not null;

    /// <summary>Run the fixed integrity check (read-only) and show what Windows says, with the exact line as evidence.</summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunCheckAsync(IntegrityCheck? c)
    {
        // The command can be invoked with a null parameter; CanRun already disables it in that
        // case, so this only guards a direct call.
        if (c is null) return;
        // Setting IsBusy disables run and repair and enables Cancel through the attribute on the
        // field. A fresh token source is made for each run and disposed in finally.
        IsBusy = true; c.Busy = true; _cts = new System.Threading.CancellationTokenSource();
        Status = "Running: " + BrokerCatalog.All[c.Check].Title + ". Read-only.";
        try
        {
            // Volume is non-null only for the per-drive scan rows; the fixed checks send null.
            var r = await _broker.SendAsync(new BrokerRequest(c.Check, Volume: c.Volume), _cts.Token);
            var interpreted = Interpret(c.Check, r);
            Show(c, interpreted, r);
            // No operation id is passed because a standalone check is not part of a recorded
            // operation. checkKind reads, for example, "ChkdskScan C:" for a drive row and
            // "SfcVerifyOnly" for a fixed one.
            _history.SaveRepairResult(
                operationId: null,
                checkKind: c.Check + (c.Volume is null ? "" : " " + c.Volume),
                state: interpreted.State.ToString(),
                summary: interpreted.Summary,
                evidence: interpreted.EvidenceLine,
                rawTail: Tail(r.Output));
            Status = c.Title + ": " + interpreted.Summary;
        }
        catch (OperationCanceledException e) { Status = await CancelledMessage(e); c.State = "Not checked"; }
        catch (Exception e) { Status = "Could not run the check: " + e.Message; }
        finally { IsBusy = false; c.Busy = false; _cts.Dispose(); _cts = null; }
    }

    /// <summary>Turn a refusal or tool error into a result; otherwise read the output with the interpreter for that tool.</summary>
    private static IntegrityResult Interpret(BrokerOperation op, BrokerResponse r)
    {
        // A refused or errored response becomes Failed, with the error as summary and no evidence
        // line. A not-Ok response whose Error is null still goes to the tool interpreter.
        if (!r.Ok && r.Error is not null)
            return new IntegrityResult(IntegrityState.Failed, r.Error, null);
        // The last arm covers any operation without an interpreter of its own: it takes the raw
        // output as the summary and Ok as Healthy.
        return op switch
        {
            BrokerOperation.DismCheckHealth or BrokerOperation.DismScanHealth or BrokerOperation.DismRestoreHealth => RepairInterpreter.Dism(r.Output, r.ExitCode),
            BrokerOperation.SfcVerifyOnly or BrokerOperation.SfcScanNow => RepairInterpreter.Sfc(r.Output, r.ExitCode),
            BrokerOperation.ChkdskScan => RepairInterpreter.Chkdsk(r.Output, r.ExitCode),
            _ => new IntegrityResult(r.Ok ? IntegrityState.Healthy : IntegrityState.Failed, r.Output, null),
        };
    }

    private static void Show(IntegrityCheck c, IntegrityResult result, BrokerResponse r)
    {
        // Storing the result here is what later lets CanRepair pass and gives RunRepairAsync its
        // "before" state.
        c.Last = result;
        c.State = result.State switch
        {
            IntegrityState.Healthy => "No problems found", IntegrityState.Damaged => "Problems found",
            IntegrityState.Repaired => "Repaired", IntegrityState.PartlyRepaired => "Partly repaired",
            IntegrityState.NotRepairable => "Cannot be repaired here", IntegrityState.NeedsRestart => "Restart needed",
            IntegrityState.Failed => "Could not run", _ => "Result not recognised",
        };
        c.Summary = result.Summary;
        // For example, no evidence line, exit code 0 and 12.4 seconds give "(no matching line) ·
        // exit code 0 · 12 s".
        c.Evidence = $"{result.EvidenceLine ?? "(no matching line)"} · exit code {r.ExitCode} · {r.Seconds:0} s";
    }

    /// <summary>
    /// Keeps only the last 4000 characters. A 10,000-character output is stored from index 6000 to
    /// its end.
    /// </summary>
    private static string Tail(string s) => s.Length <= 4000 ? s : s[^4000..];

    /// <summary>Show the repair plan, request a restore point, run the repair, then re-run the check to record the outcome.</summary>
    [RelayCommand(CanExecute = nameof(CanRepair))]
    private async Task RunRepairAsync(IntegrityCheck? c)
    {
        // Captures the repair operation and the previous result together; if either is missing,
        // nothing happens.
        if (c?.Repair is not { } repairOp || c.Last is not { } before) return;
        var info = BrokerCatalog.All[repairOp];
        // Look-before-leap: always show exactly what is about to happen.
        var go = System.Windows.MessageBox.Show(
            $"Issue: {before.Summary}\r\nEvidence: {c.Evidence}\r\n\r\n" +
            $"Repair: {info.Title}\r\n" +
            $"Risk: {info.Risk}\r\n" +
            $"Needs administrator rights: yes (already approved for this session, or Windows will ask)\r\n" +
            $"May need a restart: {(info.MayNeedRestart ? "yes" : "no")}\r\n" +
            $"Prerequisites: {(repairOp == BrokerOperation.DismRestoreHealth ? "internet connection (repair files come from Windows Update); " : "")}save your work; keep the PC plugged in.\r\n" +
            "Safeguard: a System Restore point is requested first (Windows may skip it if one was made in the last 24 hours).\r\n" +
            "Afterwards the check runs again to confirm the result.\r\n\r\nRun this repair now?",
            "Repair plan", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No);
        // The default button is No, so anything but an explicit Yes returns before any busy state
        // or helper call.
        if (go != System.Windows.MessageBoxResult.Yes) return;

        IsBusy = true; c.Busy = true; _cts = new System.Threading.CancellationTokenSource();
        try
        {
            Status = "Requesting a restore point…";
            // The restore-point response is never checked before continuing. A failed request does
            // not stop the repair; its error only appears in the history entry and the final
            // status.
            var restorePoint = await _broker.SendAsync(new BrokerRequest(BrokerOperation.CreateRestorePoint, Description: "Before " + repairOp), _cts.Token);
            Status = "Running " + BrokerCatalog.All[repairOp].Title + ". This can take a long time; cancelling stops it safely.";
            // The same token covers all three helper calls, so Cancel stops whichever stage is
            // running.
            var repairResponse = await _broker.SendAsync(new BrokerRequest(repairOp), _cts.Token);
            var repairResult = Interpret(repairOp, repairResponse);

            Status = "Verifying with a fresh check…";
            // Verification re-runs the original check, not the repair. Show then makes this fresh
            // result the row's Last.
            var verifyResponse = await _broker.SendAsync(new BrokerRequest(c.Check, Volume: c.Volume), _cts.Token);
            var verifyResult = Interpret(c.Check, verifyResponse);
            Show(c, verifyResult, verifyResponse);

            // The outcome is derived from three results: the state before, the repair itself and
            // the verification.
            var outcome = RepairInterpreter.Outcome(before, repairResult, verifyResult);
            // Only RepairOutcome.Failed is stored as "Failed"; every other outcome is stored as
            // "Succeeded". The returned id links the repair result saved next.
            var runId = _history.RecordOperation(
                "Repair", BrokerCatalog.All[repairOp].Title,
                outcome == RepairOutcome.Failed ? "Failed" : "Succeeded", outcome.ToString(),
                repairResponse.ExitCode, "WindowsRepair", new { before.State, before.Summary, restorePoint = restorePoint.Ok ? "requested" : restorePoint.Error }, new { verifyResult.State, verifyResult.Summary },
                false, new { repairSummary = repairResult.Summary, repairExitCode = repairResponse.ExitCode, verifyExitCode = verifyResponse.ExitCode });
            _history.SaveRepairResult(runId, repairOp.ToString(), repairResult.State.ToString(),
                repairResult.Summary, repairResult.EvidenceLine, Tail(repairResponse.Output));
            Status = "Outcome: " + outcome + ". " + verifyResult.Summary + (restorePoint.Ok ? "" : " (Restore point: " + restorePoint.Error + ")");
        }
        catch (OperationCanceledException e) { Status = await CancelledMessage(e); }
        catch (Exception e) { Status = "Repair could not run: " + e.Message; }
        finally { IsBusy = false; c.Busy = false; _cts.Dispose(); _cts = null; }
    }

    /// <summary>
    /// Re-queried whenever IsBusy changes, through NotifyCanExecuteChangedFor on the field.
    /// </summary>
    private bool CanCancel() => IsBusy;
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>Networking: adapter, gateway, router name lookup, gateway hop, internet reach (read-only).</summary>
    [RelayCommand]
    private async Task RunNetworkAsync()
    {
        // This command has no busy guard and no cancellation. It can run alongside an integrity
        // check, and repeated clicks clear and refill the same list.
        NetworkStatus = "Checking adapter, router, name lookup and internet…";
        NetworkResults.Clear();
        try
        {
            // Rows are added only after the whole diagnostic completes, so a failure leaves the
            // list empty.
            foreach (var row in await _network.RunAsync(System.Threading.CancellationToken.None))
                NetworkResults.Add(row);
            NetworkStatus = $"Done at {DateTime.Now:t}. Read-only.";
        }
        catch (Exception e) { NetworkStatus = "Network checks failed: " + e.Message; }
    }

    /// <summary>Crash investigation: application errors grouped by program, faulting module and error code, with the most common cause.</summary>
    [RelayCommand]
    private async Task RunCrashesAsync()
    {
        // The 14-day window here must match the value passed to InvestigateAsync below and the
        // text in the empty message.
        CrashStatus = "Reading the Application log (14 days)…";
        CrashGroups.Clear();
        try
        {
            var groups = await _crashes.InvestigateAsync(14, System.Threading.CancellationToken.None);
            foreach (var g in groups) CrashGroups.Add(g);
            // Count sums crashes across groups; for example, groups of 5 and 2 read "7 crashes in
            // 2 groups".
            CrashStatus = groups.Count == 0 ? "No application crashes recorded in 14 days."
                : $"{groups.Sum(g => g.Count)} crashes in {groups.Count} groups (program + faulting module + error). Explanations are likely causes, not proven ones.";
        }
        catch (Exception e) { CrashStatus = "Could not read crashes: " + e.Message; }
    }

    /// <summary>Windows Update: service health, managed policy, COM errors, recent failed installs (read-only).</summary>
    [RelayCommand]
    private async Task RunUpdatesAsync()
    {
        UpdateStatus = "Checking Windows Update services, policy and history…";
        UpdateResults.Clear(); UpdateFailures.Clear();
        try
        {
            var (rows, failures) = await _updates.RunAsync(System.Threading.CancellationToken.None);
            foreach (var row in rows) UpdateResults.Add(row);
            // At most 30 failures are listed, while the status reports the full count from
            // history.
            foreach (var f in failures.Take(30)) UpdateFailures.Add(f);
            UpdateStatus = $"Done. {failures.Count} failed or aborted installs in history. Resetting Windows Update components is not offered yet; it needs VM validation first.";
        }
        catch (Exception e) { UpdateStatus = "Update checks failed: " + e.Message; }
    }

    /// <summary>
    /// Opens the Windows Update settings page through the ms-settings URI scheme.
    /// </summary>
    [RelayCommand]
    private void OpenWindowsUpdate() => Services.SafeLauncher.OpenUri("ms-settings:windowsupdate");

    /// <summary>
    /// Launches the Device Manager console snap-in.
    /// </summary>
    [RelayCommand]
    private void OpenDeviceManager() => Services.SafeLauncher.OpenConsole("devmgmt.msc");
}
