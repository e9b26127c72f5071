/*
 * Drives a security page with tabs for a read-only threat check, Microsoft Defender scans and
 * definition updates, Defender's detection history and quarantine, and fixes with undo. A check
 * runs through ThreatCheckService, optionally with an online hash lookup built from freshly loaded
 * settings and the stored key. Show then copies the report into observable collections and fix
 * candidates. Scans, path scans and definition updates share IsScanning and one cancellation
 * source, so one scan button state covers them all. Scans from RunScanAsync, fixes and undos are
 * first put to Confirm. Most steps and actions are written to the host's audit log.
 */
using System.Collections.ObjectModel;
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Platform.Core.Diagnostics;
using Platform.Windows;

using Win = System.Windows;

namespace Platform.Security.Ui;

/// <summary>
/// State for the Threat Check page. The check is read-only: it changes nothing and removes
/// nothing. Microsoft Defender scans and fixes only start after the user confirms. Online
/// hash lookup is off by default and needs the user's own API key.
/// </summary>
public sealed partial class ThreatCheckViewModel : ObservableObject
{
    /// <summary>The calm, plain description of where judgements come from.</summary>
    public const string PoweredBy =
        "Argus Security is powered by Microsoft Defender: Defender's engine scans and removes "
        + "threats; Argus adds anti-malware checks and explains what it finds. It has no virus "
        + "signatures of its own.";

    /// <summary>The one sentence the UI shows before any scan: what Defender does with a
    /// detection.</summary>
    public const string ScanAction =
        "Microsoft Defender will scan and deal with any threat it finds in its usual way (usually quarantine, which you can undo in Windows Security, Protection history).";

    /// <summary>
    /// Supplies the data folder, the live change switch, the audit log, installed programs and host
    /// pages. ChangesEnabled is read on each use rather than cached.
    /// </summary>
    private readonly ISecurityHost _host;
    /// <summary>
    /// Settings as given at construction. Scan, update and path-scan timeouts come from this copy,
    /// while the lookup decisions reload settings through CurrentSettings.
    /// </summary>
    private readonly SecuritySettings _settings;
    /// <summary>
    /// Created here rather than injected, so every check uses this service with a fresh
    /// SignatureVerifier.
    /// </summary>
    private readonly ThreatCheckService _service = new(new SignatureVerifier());
    /// <summary>
    /// One instance, shared with the FixEngine built in the constructor.
    /// </summary>
    private readonly DefenderActions _defender;
    /// <summary>
    /// Runs on a worker thread through Task.Run in RefreshHistoryAsync, so a slow read does not
    /// block the UI.
    /// </summary>
    private readonly Func<Platform.Core.Inventory.Collected<IReadOnlyList<ThreatDetection>>> _readDetections;
    /// <summary>
    /// Null when none was injected and the host has no data folder. FixesAvailable, ApplyFixAsync
    /// and UndoFixAsync all test it.
    /// </summary>
    private readonly FixEngine? _fixes;
    /// <summary>
    /// Kept apart from _quarantineFixes, so a new check replaces only its own candidates and a
    /// quarantine reload replaces only its own. RebuildFixes joins them, check fixes first.
    /// </summary>
    private readonly List<FixCandidate> _checkFixes = [];
    private readonly List<FixCandidate> _quarantineFixes = [];
    /// <summary>
    /// Filled lazily by Enricher when none was injected.
    /// </summary>
    private ReputationEnricher? _reputation;
    /// <summary>
    /// Belongs to the threat check alone and exists only while RunAsync runs, so Cancel does
    /// nothing at other times.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Shared by quick, full and custom scans, path scans and definition updates, so CancelScan
    /// stops whichever of them is running.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Set on the first history read, including the one after a scan, so opening the history tab
    /// loads it automatically only once.
    /// </summary>
    private bool _historyLoaded;

    /// <summary>Where a confirmation question goes. It is a real question with Yes/No and
    /// No by default.</summary>
    public Func<string, bool> Confirm { get; set; } = text =>
        Win.MessageBox.Show(text, "Threat Check", Win.MessageBoxButton.YesNo,
            Win.MessageBoxImage.Question, Win.MessageBoxResult.No) == Win.MessageBoxResult.Yes;

    /// <summary>
    /// Each optional dependency falls back to a default. An injected FixEngine is used as is, even
    /// when the host has no data folder.
    /// </summary>
    public ThreatCheckViewModel(
        ISecurityHost host,
        SecuritySettings settings,
        DefenderActions? defender = null,
        Func<Platform.Core.Inventory.Collected<IReadOnlyList<ThreatDetection>>>? readDetections = null,
        FixEngine? fixes = null,
        ReputationEnricher? reputation = null)
    {
        _host = host;
        _settings = settings;
        // The same DefenderActions is passed to the FixEngine below, so scans and fixes go through
        // one instance.
        _defender = defender ?? new DefenderActions();
        // Tests can inject a reader. Otherwise Defender's own detection reader is used.
        _readDetections = readDetections ?? DefenderReader.ReadDetections;
        // May stay null here; Enricher creates one on first use.
        _reputation = reputation;

        // Fixes need somewhere to keep their undo records. Without a data folder there is
        // nowhere to keep them, so the fix commands stay unavailable.
        _fixes = fixes ??
            (host.DataDirectory is { } dataDirectory
                ? new FixEngine(
                    dataDirectory,
                    () => host.ChangesEnabled,
                    () => host.ChangesOffReason,
                    _defender,
                    new SystemStartupSwitch(new SignatureVerifier()),
                    new SystemTaskSwitch(),
                    new SystemProxyStore(),
                    settings.CustomScanTimeout,
                    host.Audit)
                : null);
    }

    /// <summary>The effective settings, read fresh from the data folder when there is one,
    /// so a change under Settings is honoured.</summary>
    private SecuritySettings CurrentSettings()
        => _host.DataDirectory is { } directory ? SecuritySettings.Load(directory) : _settings;

    /// <summary>The Security area's own key store, or none without a data folder.</summary>
    private SecurityKeyStore? KeyStore()
        => _host.DataDirectory is { } directory ? new SecurityKeyStore(directory) : null;

    /// <summary>
    /// Created on the first lookup that needs it and reused after that.
    /// </summary>
    private ReputationEnricher Enricher => _reputation ??= new ReputationEnricher(new ReputationService());

    /// <summary>Builds the opt-in online lookup seam, or a note explaining why there is no
    /// lookup for this scan (off by default; missing key means enabled-but-nothing-sent).</summary>
    private ReputationLookup? BuildLookup(out string? note)
    {
        // Null note with a null result means lookup is simply off. Callers supply their own text
        // for that case.
        note = null;
        // Reloaded on every call, so switching lookup on or off in Settings takes effect on the
        // next check or lookup.
        var settings = CurrentSettings();
        if (!settings.ReputationEnabled)
        {
            return null;
        }

        // Without a data folder there is no key store, so the key is null and the same missing-key
        // note is returned.
        var key = KeyStore()?.Load();
        if (key is null)
        {
            note = "Online hash lookup is on, but no API key is stored (or it cannot be read), so nothing was looked up. Add the key in Settings.";
            return null;
        }

        // The provider comes from the freshly loaded settings, so a provider change also takes
        // effect on the next call.
        return new ReputationLookup(Enricher, settings.ReputationProvider, key);
    }

    /// <summary>The calm explanation of what leaves the computer, for the selected provider.</summary>
    public string ReputationLine
    {
        get
        {
            // Recomputed on every read. The page raises a change for it when the scan tab is
            // selected, so the text follows Settings.
            var settings = CurrentSettings();
            return settings.ReputationEnabled
                ? $"Online hash lookup is ON ({settings.ReputationProvider}). When this is on, the SHA-256 fingerprint "
                  + "(a 64-character hash) of a program file that Threat Check has flagged, or that you pick yourself, is "
                  + "sent over HTTPS to the service you choose below (MalwareBazaar by abuse.ch, or VirusTotal), together "
                  + "with your own API key. The file itself, its name and path, and your PC's name are never sent. The "
                  + "answer is only added as evidence to a finding; it never decides anything by itself."
                : "Online hash lookup is off (the default). Nothing is sent anywhere. You can turn it on in Settings; it needs your own API key.";
        }
    }

    public string Title => "Threat Check";
    public string ModuleLine => "Security module " + SecurityModule.Version;

    /// <summary>Whether the host allows Argus to change anything. Read-only detection works
    /// either way; this gates only applying a fix.</summary>
    public bool ChangesEnabled => _host.ChangesEnabled;

    /// <summary>Why changes are off, when <see cref="ChangesEnabled"/> is false.</summary>
    public string ChangesOffReason => _host.ChangesOffReason;

    // --- Threat check tab ---

    /// <summary>Plain-English status for the current check, progress and the final outcome.</summary>
    [ObservableProperty]
    private string _status = "Not run yet. The check is read-only: it changes nothing and removes nothing.";

    /// <summary>
    /// Set only by Show, through StatusOf.
    /// </summary>
    [ObservableProperty]
    private AreaStatus _verdictStatus = AreaStatus.InsufficientData;

    /// <summary>
    /// Taken straight from the report's own headline.
    /// </summary>
    [ObservableProperty]
    private string? _headline;

    /// <summary>A calm line of what ran, when, alongside the individual findings.</summary>
    [ObservableProperty]
    private string? _coverage;

    /// <summary>
    /// Setting it lets SeriousCount give a real count, but that count is refreshed only by the
    /// manual notification in Show.
    /// </summary>
    [ObservableProperty]
    private ThreatScanResult? _lastResult;

    /// <summary>
    /// The generated setter re-queries Run and Cancel, so they are always enabled opposite each
    /// other.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(CancelCommand))]
    private bool _isRunning;

    /// <summary>
    /// Rebuilt on each Show, one row per check in report order.
    /// </summary>
    public ObservableCollection<ThreatCheckRow> Checks { get; } = [];

    /// <summary>Findings, most serious first; informational ones are listed last.</summary>
    public ObservableCollection<ThreatFindingItem> Findings { get; } = [];

    /// <summary>Notes on checks that could not run and lookups that did not happen.</summary>
    public ObservableCollection<string> Notes { get; } = [];

    /// <summary>
    /// Counts findings above Info; with no result yet the count is 0.
    /// </summary>
    public int SeriousCount => LastResult?.Report.Findings.Count(f => f.Severity >= Severity.Low) ?? 0;

    /// <summary>
    /// Maps the report verdict to the page's status. AtRisk is Critical only when a Critical
    /// finding exists: AtRisk with only a High finding gives NeedsAttention. Unknown also gives
    /// NeedsAttention, and any other verdict gives InsufficientData.
    /// </summary>
    public static AreaStatus StatusOf(ThreatReport r) => r.Verdict switch
    {
        ThreatVerdict.Protected => AreaStatus.NoIssuesFound,
        ThreatVerdict.Unknown => AreaStatus.NeedsAttention,
        ThreatVerdict.Review => AreaStatus.MinorIssues,
        ThreatVerdict.AtRisk => r.Findings.Any(f => f.Severity == Severity.Critical) ? AreaStatus.Critical : AreaStatus.NeedsAttention,
        _ => AreaStatus.InsufficientData
    };

    /// <summary>
    /// Blocks a second check while one runs.
    /// </summary>
    private bool CanRun() => !IsRunning;

    /// <summary>Runs the read-only threat check, with progress and cancel.</summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    public async Task RunAsync()
    {
        // Setting IsRunning disables Run and enables Cancel before any awaiting starts.
        IsRunning = true;
        _cts = new CancellationTokenSource();
        try
        {
            // Built once per run, so a Settings change during the check does not affect it.
            var lookup = BuildLookup(out var lookupNote);
            // The audit records only the provider name or "off", never the key.
            _host.Audit("ThreatCheckStarted", new
            {
                module = "argus.security",
                version = SecurityModule.Version,
                readOnly = true,
                reputation = lookup is not null ? lookup.Provider.ToString() : "off",
            });

            // Each progress message gets an ellipsis appended, and Status is set through the
            // Progress instance.
            var result = await _service.RunAsync(
                new Progress<string>(s => Status = s + "…"), _cts.Token, _host.InstalledPrograms, lookup);
            // Show clears Notes, so the lookup note has to be added after it or it would be lost.
            Show(result);
            if (lookupNote is not null)
            {
                Notes.Add(lookupNote);
            }

            var report = result.Report;
            // Only rule ids and severities of findings go to the audit, not their details.
            _host.Audit("ThreatCheckCompleted", new
            {
                module = "argus.security",
                verdict = report.Verdict.ToString(),
                checksRan = report.ChecksRan,
                checksTotal = report.Checks.Count,
                findings = report.Findings.Select(f => new { rule = f.RuleId, severity = f.Severity.ToString() }).ToList(),
            });
            // Overwrites the last progress text with the finish time in local hours, minutes and
            // seconds.
            Status = $"Completed {report.At.LocalDateTime:HH:mm:ss}. Read-only: nothing was changed or removed.";
            // The host hears about a result only when the check completed. Cancel and failure skip
            // this.
            _host.CheckCompleted(result);
        }
        catch (OperationCanceledException)
        {
            // On cancel nothing is shown, so the previous result stays on screen.
            _host.Audit("ThreatCheckCancelled", new { module = "argus.security" });
            Status = "Cancelled. Nothing was changed.";
        }
        catch (Exception ex)
        {
            // Any other failure is caught, audited with its message and shown in Status.
            _host.Audit("ThreatCheckFailed", new { module = "argus.security", error = ex.Message });
            Status = "The check failed: " + ex.Message;
        }
        finally
        {
            // Always runs. Clearing _cts makes a late Cancel press a no-op.
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Cancel is possible only while a check runs.
    /// </summary>
    private bool CanCancel() => IsRunning;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>Shows a finished check: headline, coverage, checks, findings, notes and fixes.</summary>
    public void Show(ThreatScanResult result)
    {
        // Can also be called directly with a stored result; it replaces everything the page shows
        // from the previous one.
        var report = result.Report;
        LastResult = result;
        // SeriousCount is computed, not observable, so its change has to be raised by hand after
        // LastResult changes.
        OnPropertyChanged(nameof(SeriousCount));
        Headline = report.Headline;
        // Example: 5 of 7 checks with a result gives "5 of 7 checks ran · checked" followed by the
        // local short date and time.
        Coverage = $"{report.ChecksRan} of {report.Checks.Count} checks ran · checked {report.At.LocalDateTime:g}";
        // The verdict colour and the headline always come from the same report.
        VerdictStatus = StatusOf(report);

        // Every check is listed, including those that could not run.
        Checks.Clear();
        foreach (var check in report.Checks)
        {
            Checks.Add(new ThreatCheckRow(check));
        }

        // Two passes. First, findings above Info, most serious first; OrderByDescending is stable,
        // so ties keep report order. Then Info findings, in report order.
        Findings.Clear();
        foreach (var finding in report.Findings.Where(f => f.Severity > Severity.Info).OrderByDescending(f => f.Severity))
        {
            Findings.Add(new ThreatFindingItem(finding, BuildActions(finding)));
        }

        foreach (var finding in report.Findings.Where(f => f.Severity == Severity.Info))
        {
            Findings.Add(new ThreatFindingItem(finding, BuildActions(finding)));
        }

        // Notes are replaced by the result's own notes. RunAsync adds a lookup note after this.
        Notes.Clear();
        foreach (var note in result.Notes)
        {
            Notes.Add(note);
        }

        // Only check-derived fixes are replaced; loaded quarantine restores survive a new check.
        _checkFixes.Clear();
        if (result.Fixes is { } fixes)
        {
            _checkFixes.AddRange(fixes);
        }

        // Rebuilding the Fixes list also recomputes FixesStatus.
        RebuildFixes();
    }

    // --- Scan with Defender tab ---

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanFileCommand), nameof(ScanFolderCommand), nameof(CancelScanCommand),
        nameof(QuickScanCommand), nameof(FullScanCommand), nameof(CustomScanFileCommand),
        nameof(CustomScanFolderCommand), nameof(UpdateDefinitionsCommand))]
    private bool _isScanning;

    /// <summary>
    /// Only the lookup command re-queries when this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LookUpFileCommand))]
    private bool _isLookingUp;

    /// <summary>
    /// Bound to the tab control's index. OnSelectedTabChanged reacts to it.
    /// </summary>
    [ObservableProperty]
    private int _selectedTab;

    /// <summary>Plain-English status for the current scan, progress and the outcome.</summary>
    [ObservableProperty]
    private string _scanStatus = "Pick a scan. Nothing starts until you confirm.";

    /// <summary>The raw result, shown under the summary so the user can see what Defender said.</summary>
    [ObservableProperty]
    private string? _scanResult;

    /// <summary>Elapsed time for the scan currently running (a full scan can take hours).</summary>
    [ObservableProperty]
    private string? _elapsedText;

    // --- Detection history tab ---

    [ObservableProperty]
    private string _historyStatus = "Open this tab to read Defender's history.";

    /// <summary>
    /// Active detections first, newest first within each group; see RefreshHistoryAsync.
    /// </summary>
    public ObservableCollection<DetectionRow> History { get; } = [];

    // --- Quarantine tab (manage Defender's own quarantine) ---

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadQuarantineCommand))]
    private bool _isLoadingQuarantine;

    /// <summary>
    /// Nothing is read until LoadQuarantineAsync runs.
    /// </summary>
    [ObservableProperty]
    private string _quarantineStatus = "The quarantine list is read on request.";

    /// <summary>
    /// Replaced in full each time the quarantine list is read successfully.
    /// </summary>
    public ObservableCollection<QuarantineRow> Quarantine { get; } = [];

    // --- Fixes tab ---

    /// <summary>While an apply/undo runs, every fix button is disabled so the same action
    /// cannot run twice side by side.</summary>
    [ObservableProperty]
    private bool _isFixing;

    [ObservableProperty]
    private string _fixesStatus =
        "Fixes appear here after a threat check finds something that can be fixed.";

    /// <summary>
    /// Rebuilt from both candidate lists by RebuildFixes; each item holds a reference back to this
    /// view model.
    /// </summary>
    public ObservableCollection<FixItem> Fixes { get; } = [];
    /// <summary>
    /// Rebuilt from the fix engine's stored undo records by RefreshUndo.
    /// </summary>
    public ObservableCollection<UndoItem> UndoList { get; } = [];

    /// <summary>True when this host gave Argus somewhere to keep fix undo records.</summary>
    public bool FixesAvailable => _fixes is not null;

    /// <summary>
    /// Goes through RunAction so this button is audited like the finding buttons.
    /// </summary>
    [RelayCommand]
    private void OpenWindowsSecurity() => RunAction("OPEN_WINDOWS_SECURITY");

    /// <summary>
    /// Shared by all scan kinds, path scans and definition updates, so none can start while another
    /// runs.
    /// </summary>
    private bool CanScan() => !IsScanning;

    /// <summary>The confirmation question a scan starts with: what Defender does with a
    /// threat and, for quick and full scans, how long it takes.</summary>
    public static string ConfirmationText(DefenderScanKind kind, string? path)
        => kind switch
        {
            DefenderScanKind.Quick =>
                "Start a quick scan?" +
                "\n\n" + ScanAction +
                "\n\nA quick scan usually takes a few minutes. You can keep using the PC and stop it from this page.",
            DefenderScanKind.Full =>
                "Start a full scan?" +
                "\n\n" + ScanAction +
                "\n\nA full scan can take several hours and slows the PC while it runs. You can stop it from this page.",
            _ =>
                "Scan " + path + "?" +
                "\n\n" + ScanAction,
        };

    /// <summary>
    /// Confirmation, timeout and reporting all happen in RunScanAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScan))]
    private Task QuickScanAsync() => RunScanAsync(DefenderScanKind.Quick, null);

    [RelayCommand(CanExecute = nameof(CanScan))]
    private Task FullScanAsync() => RunScanAsync(DefenderScanKind.Full, null);

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task CustomScanFileAsync()
    {
        // CheckFileExists stops the dialog from returning a path to a missing file.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pick a file for Microsoft Defender to scan",
            CheckFileExists = true,
        };
        // A closed or cancelled dialog returns without changing the status.
        if (dialog.ShowDialog() == true)
        {
            await RunScanAsync(DefenderScanKind.Custom, dialog.FileName);
        }
    }

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task CustomScanFolderAsync()
    {
        // Same pattern as the file picker, but for a folder.
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Pick a folder for Microsoft Defender to scan" };
        if (dialog.ShowDialog() == true)
        {
            await RunScanAsync(DefenderScanKind.Custom, dialog.FolderName);
        }
    }

    /// <summary>Runs one Microsoft Defender scan after confirmation, with elapsed time, cancel
    /// and timeout, then reports what Defender said.</summary>
    public async Task RunScanAsync(DefenderScanKind kind, string? path)
    {
        // RunScanAsync is public, so this guards direct callers too; the commands are already
        // disabled while scanning.
        if (IsScanning)
        {
            return;
        }

        // Shows the last path part. "C:\Data\" is trimmed to "C:\Data" and gives "Data". A path
        // with no file-name part after trimming falls back to the full path. Quick and full scans
        // get an empty name.
        var name = path is { } chosen
            ? Path.GetFileName(chosen.TrimEnd('\\')) is { Length: > 0 } fileName ? fileName : chosen
            : "";
        var label = kind switch
        {
            DefenderScanKind.Quick => "Quick scan",
            DefenderScanKind.Full => "Full scan",
            _ => "Scan of " + name,
        };

        // The question comes before any state changes, so declining leaves every button as it was.
        if (!Confirm(ConfirmationText(kind, path)))
        {
            ScanStatus = label + " not started.";
            return;
        }

        // Clearing ScanResult hides the previous scan's text while this one runs.
        IsScanning = true;
        ScanResult = null;
        _scanCts = new CancellationTokenSource();
        // The elapsed timer has its own token source, so it stops when the scan ends, not only
        // when the user cancels. The using disposes it after the finally block.
        using var elapsedStop = new CancellationTokenSource();
        // Fire-and-forget; the tracker catches its own cancellation, so nothing goes unobserved.
        _ = TrackElapsedAsync(label, elapsedStop.Token);

        var token = _scanCts.Token;
        try
        {
            ScanStatus = label + ": Microsoft Defender is scanning…";
            _host.Audit("DefenderScanStarted", new { module = "argus.security", kind = kind.ToString(), diagnosticsOnly = true });

            // Each kind uses its own timeout from the construction-time settings. Only the custom
            // arm uses the path, which must be non-null there.
            var result = kind switch
            {
                DefenderScanKind.Quick => await _defender.QuickScanAsync(_settings.QuickScanTimeout, token),
                DefenderScanKind.Full => await _defender.FullScanAsync(_settings.FullScanTimeout, token),
                _ => await _defender.CustomScanAsync(path!, _settings.CustomScanTimeout, token),
            };

            _host.Audit("DefenderScanFinished", new { module = "argus.security", kind = kind.ToString(), outcome = result.Outcome.ToString() });
            // Outcomes not listed here give "no verdict".
            ScanStatus = result.Outcome switch
            {
                DefenderScanOutcome.Clean => label + ": no threats found by Microsoft Defender.",
                DefenderScanOutcome.ThreatsFound => label + ": Microsoft Defender found threats and dealt with them in its usual way. See Protection history.",
                DefenderScanOutcome.Cancelled => label + " cancelled.",
                DefenderScanOutcome.Unavailable => label + " could not start.",
                _ => label + ": the scan gave no verdict.",
            };
            // Defender's raw detail is shown below the plain summary.
            ScanResult = result.Detail;

            // After a finished scan, Windows Security's own history shows what is still active.
            if (result.Outcome is DefenderScanOutcome.Clean or DefenderScanOutcome.ThreatsFound)
            {
                // Only a finished scan reads history. Doing so also marks history loaded, so the
                // tab will not read it again on open.
                await RefreshHistoryAsync();
                ScanResult += "\n" + DetectionSummary();
            }
        }
        catch (Exception ex)
        {
            // Any exception from the scan ends up here as plain text; nothing is audited for it.
            ScanStatus = "The scan could not run: " + ex.Message;
        }
        finally
        {
            // The tracker is stopped before ElapsedText is cleared. Once cancelled it writes no
            // more, so the clear stays.
            elapsedStop.Cancel();
            ElapsedText = null;
            IsScanning = false;
            // Clearing the field makes a later CancelScan press do nothing.
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    /// <summary>Plain English about the detection history after a scan: whether the history
    /// still lists threats as active.</summary>
    private string DetectionSummary()
    {
        // Active threat names, de-duplicated ignoring case. Example: seven distinct active names
        // give a count of 7, but only the first five are listed.
        var active = History.Where(h => h.Active).Select(h => h.Threat).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With an empty list HistoryStatus already explains why: either no detections or the read
        // error.
        if (History.Count == 0)
        {
            return HistoryStatus;
        }

        return active.Count > 0
            ? $"Windows Security still lists {active.Count} active threat(s): {string.Join(", ", active.Take(5))}. Open Windows Security, Protection history, to follow the recommended action."
            : $"Windows Security lists {History.Count} detection(s) in its history, none active.";
    }

    /// <summary>
    /// CancelScan is enabled for exactly as long as the scan buttons are disabled.
    /// </summary>
    private bool CanCancelScan() => IsScanning;

    [RelayCommand(CanExecute = nameof(CanCancelScan))]
    private void CancelScan() => _scanCts?.Cancel();

    /// <summary>Updates Microsoft Defender's definitions, with elapsed time and cancel.</summary>
    [RelayCommand(CanExecute = nameof(CanScan))]
    public async Task UpdateDefinitionsAsync()
    {
        // Definition updates share the scan state and token source, so Cancel on the scan tab
        // stops an update too. Unlike RunScanAsync, no confirmation is asked.
        IsScanning = true;
        ScanResult = null;
        _scanCts = new CancellationTokenSource();
        using var elapsedStop = new CancellationTokenSource();
        _ = TrackElapsedAsync("Update", elapsedStop.Token);

        try
        {
            ScanStatus = "Microsoft Defender is updating its definitions…";
            _host.Audit("DefenderUpdateStarted", new { module = "argus.security" });
            var outcome = await _defender.UpdateDefinitionsAsync(_settings.UpdateTimeout, _scanCts.Token);
            // The anonymous object takes the property name Updated from the outcome.
            _host.Audit("DefenderUpdateFinished", new { module = "argus.security", outcome.Updated });
            ScanStatus = outcome.Updated ? "Definitions updated." : "Definitions were not updated.";
            // Defender's raw detail, shown as for scans.
            ScanResult = outcome.Detail;
        }
        catch (Exception ex)
        {
            ScanStatus = "The update could not run: " + ex.Message;
        }
        finally
        {
            elapsedStop.Cancel();
            ElapsedText = null;
            IsScanning = false;
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    /// <summary>
    /// Updates ElapsedText once a second until stop is cancelled.
    /// </summary>
    private async Task TrackElapsedAsync(string what, CancellationToken stop)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // The first text is shown at once, before the first tick.
            ElapsedText = what + ": running for 0:00";
            // Cancelling stop makes the wait throw OperationCanceledException, which ends the loop
            // through the catch below.
            while (await timer.WaitForNextTickAsync(stop))
            {
                // Hours are total hours, so times past a day keep counting. Example: 1 h 5 min 9 s
                // shows "1:05:09".
                ElapsedText = $"{what}: running for {(int)stopwatch.Elapsed.TotalHours}:{stopwatch.Elapsed.Minutes:00}:{stopwatch.Elapsed.Seconds:00}";
            }
        }
        catch (OperationCanceledException)
        {
            // Timer stopped with the scan.
        }
    }

    /// <summary>
    /// A lookup is blocked while another lookup or any scan runs.
    /// </summary>
    private bool CanLookUp() => !IsLookingUp && !IsScanning;

    /// <summary>Hashes a user-picked file and looks the hash up with the chosen provider,
    /// when lookup is turned on in Settings.</summary>
    [RelayCommand(CanExecute = nameof(CanLookUp))]
    private async Task LookUpFileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pick a file to look up by its SHA-256 hash (the file itself is not sent)",
            CheckFileExists = true,
        };
        // A cancelled dialog leaves the status unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await LookUpPathAsync(dialog.FileName);
    }

    /// <summary>Looks up a chosen file's SHA-256 with the configured provider. Only the hash
    /// is sent, never the file, its name or path.</summary>
    public async Task LookUpPathAsync(string path)
    {
        // Settings and key are reloaded here, so the lookup follows the current Settings.
        var lookup = BuildLookup(out var note);
        if (lookup is null)
        {
            // A null note means lookup is off, so this default line explains that instead.
            ScanStatus = note ?? "Online hash lookup is off. Turn it on in Settings (it needs your own API key).";
            return;
        }

        // The lookup has no cancel; it runs with CancellationToken.None until it finishes.
        IsLookingUp = true;
        ScanResult = null;
        try
        {
            ScanStatus = $"Looking up the SHA-256 hash with {lookup.Provider}…";
            _host.Audit("ReputationLookupStarted", new { module = "argus.security", provider = lookup.Provider.ToString(), what = "picked file" });
            var found = await lookup.LookUpFileAsync(path, CancellationToken.None);
            // A null result is reported as an unreadable or too-large file.
            if (found is null)
            {
                ScanStatus = "The file could not be read, or it is too large to hash.";
                return;
            }

            // Any verdict other than KnownMalicious or Failed gets the "no report" wording, with a
            // reminder that this is not proof.
            ScanStatus = found.Verdict switch
            {
                ReputationVerdict.KnownMalicious => "Known malicious according to the lookup. Scan the file with Microsoft Defender.",
                ReputationVerdict.Failed => "The lookup gave no answer.",
                _ => "No malware report found by the lookup. That does not prove the file is safe.",
            };
            // The summary, then the hash that was sent.
            ScanResult = found.Summary + $"\nSHA-256: {found.Sha256}\nOnly this hash was sent.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are caught and shown; cancellations are excluded by the filter.
            ScanStatus = "The lookup could not run: " + ex.Message;
        }
        finally
        {
            // Runs on every path, including the early return for an unreadable file.
            IsLookingUp = false;
        }
    }

    /// <summary>
    /// Uses the report-only path scan, not RunScanAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanFileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pick a file for Microsoft Defender to scan (report only)",
            CheckFileExists = true,
        };
        // A cancelled dialog returns without a status change.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // No confirmation follows; ScanPathAsync starts right away.
        await ScanPathAsync(dialog.FileName);
    }

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanFolderAsync()
    {
        // Folder version of the report-only path scan.
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Pick a folder for Microsoft Defender to scan (report only)" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ScanPathAsync(dialog.FolderName);
    }

    /// <summary>Scans a path with Microsoft Defender (report only), with cancel and timeout.
    /// Found items are reported, never removed here.</summary>
    public async Task ScanPathAsync(string path)
    {
        // Unlike RunScanAsync, this asks no question, shows no elapsed time and uses
        // PathScanTimeout through the static DefenderScanner. It shares IsScanning and _scanCts,
        // so CancelScan stops it.
        IsScanning = true;
        ScanResult = null;
        _scanCts = new CancellationTokenSource();
        // Same naming rule as RunScanAsync: the last path part, or the whole path when there is
        // none.
        var name = Path.GetFileName(path.TrimEnd('\\'));
        if (string.IsNullOrEmpty(name))
        {
            name = path;
        }

        try
        {
            ScanStatus = "Microsoft Defender is scanning " + name + "… (report only)";
            _host.Audit("DefenderPathScanStarted", new { module = "argus.security", diagnosticsOnly = false });
            // Report only: the outcome and detail are shown; nothing is removed here.
            var result = await DefenderScanner.ScanPathAsync(path, _settings.PathScanTimeout, _scanCts.Token);
            _host.Audit("DefenderPathScanFinished", new { module = "argus.security", outcome = result.Outcome.ToString() });
            // Unavailable and any other outcome fall into "no verdict" here.
            ScanStatus = result.Outcome switch
            {
                DefenderScanOutcome.Clean => name + ": no threats found by Microsoft Defender.",
                DefenderScanOutcome.ThreatsFound => name + ": Microsoft Defender found threats. Nothing was removed.",
                DefenderScanOutcome.Cancelled => "Scan cancelled.",
                _ => name + ": the scan gave no verdict.",
            };
            ScanResult = result.Detail;
        }
        catch (Exception ex)
        {
            ScanStatus = "The scan could not run: " + ex.Message;
        }
        finally
        {
            // Always clears the shared scan state, even after a failure.
            IsScanning = false;
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    // --- Detection history ---

    [RelayCommand]
    public async Task RefreshHistoryAsync()
    {
        // Set before the read, so a tab switch during a slow read does not start a second one.
        _historyLoaded = true;
        HistoryStatus = "Reading Defender's history…";
        // The reader runs on the thread pool. The await resumes on the calling context before the
        // collection is changed.
        var read = await Task.Run(_readDetections);
        // Cleared before the null check, so a failed read leaves the list empty rather than
        // showing stale rows.
        History.Clear();
        var detections = read.Value;
        if (detections is null)
        {
            // The reader's own error text is shown, or "no details" when it gave none.
            HistoryStatus = "The history could not be read (it can need administrator rights): " + (read.Error ?? "no details");
            return;
        }

        // Active detections come first, then newest first. A missing time sorts as smallest, so it
        // goes last within its group.
        foreach (var d in detections.OrderByDescending(x => x.Active).ThenByDescending(x => x.DetectedAt))
        {
            // Severity ids become names through ThreatRules, and a missing time gets a fixed text.
            History.Add(new DetectionRow(
                d.ThreatName, ThreatRules.SeverityName(d.SeverityId), d.Status,
                d.DetectedAt is { } t ? t.LocalDateTime.ToString("g") : "time not reported",
                d.Resource, d.Active));
        }

        // Wording for zero, one or many, so "1 detection" is never pluralised.
        HistoryStatus = detections.Count == 0
            ? "Windows Security lists no detections."
            : detections.Count == 1
                ? "1 detection in Windows Security's history."
                : $"{detections.Count} detections in Windows Security's history.";
    }

    /// <summary>
    /// Blocks a second quarantine read while one runs.
    /// </summary>
    private bool CanLoadQuarantine() => !IsLoadingQuarantine;

    /// <summary>Asks Microsoft Defender for the items currently in its own quarantine and
    /// offers restoring them as fixes.</summary>
    [RelayCommand(CanExecute = nameof(CanLoadQuarantine))]
    public async Task LoadQuarantineAsync()
    {
        // Disables the load command until the finally block clears it.
        IsLoadingQuarantine = true;
        QuarantineStatus = "Asking Microsoft Defender for the quarantine list…";
        try
        {
            // Fixed 60-second limit, with no cancel from the page.
            var list = await _defender.ListQuarantineAsync(TimeSpan.FromSeconds(60), CancellationToken.None);
            // Cleared only after the list came back, so a failed read keeps the previous rows.
            Quarantine.Clear();
            foreach (var item in list.Items)
            {
                Quarantine.Add(new QuarantineRow(
                    item.ThreatName,
                    item.File ?? "file not reported",
                    item.Time is { } t ? t.LocalDateTime.ToString("g") : "time not reported"));
            }

            // The hint depends on whether changes are enabled at the moment of loading.
            QuarantineStatus = list.Detail + " Restoring an item can be done in Windows Security, Protection history" +
                (ChangesEnabled ? ", or from the Fixes tab." : "; the Fixes tab offers it too once changes are enabled.");
            // Only items whose threat name DefenderActions accepts become restore candidates; the
            // rest are listed but not offered as fixes.
            _quarantineFixes.Clear();
            _quarantineFixes.AddRange(
                list.Items.Where(i => DefenderActions.IsValidThreatName(i.ThreatName)).Select(FixPlanner.RestoreFor));
            // Merges the new restore candidates with the current check fixes.
            RebuildFixes();
        }
        catch (Exception ex)
        {
            QuarantineStatus = "The quarantine list could not be read: " + ex.Message;
        }
        finally
        {
            IsLoadingQuarantine = false;
        }
    }

    partial void OnSelectedTabChanged(int value)
    {
        // Refreshes the lookup text each time the scan tab is shown, since it reads Settings on
        // each get.
        if (value == ScanTab)
        {
            OnPropertyChanged(nameof(ReputationLine));
        }

        // Loads history once on first visit; later visits keep what is shown until refreshed.
        if (value == HistoryTab && !_historyLoaded)
        {
            _ = RefreshHistoryAsync();
        }

        // Undo records are re-read every time the fixes tab is opened.
        if (value == FixesTab)
        {
            RefreshUndo();
        }
    }

    // Stable tab indexes for bindings and tests (internal detail of the view).
    public const int CheckTab = 0;
    /// <summary>
    /// These indexes must match the order of the view's tabs.
    /// </summary>
    public const int ScanTab = 1;
    public const int HistoryTab = 2;
    public const int FixesTab = 3;

    // --- Advanced / Expert details ---

    /// <summary>Whether the expert details are shown.</summary>
    [ObservableProperty]
    private bool _isExpert;

    /// <summary>
    /// Every fix and undo button is re-queried when a fix starts and when it ends.
    /// </summary>
    partial void OnIsFixingChanged(bool value) => NotifyFixButtons();

    /// <summary>
    /// Builds new FixItem wrappers for all candidates and sets a status for none, for changes
    /// enabled, or for changes switched off.
    /// </summary>
    private void RebuildFixes()
    {
        Fixes.Clear();
        foreach (var candidate in _checkFixes.Concat(_quarantineFixes))
        {
            Fixes.Add(new FixItem(this, candidate));
        }

        // Example: two check fixes plus one quarantine restore give "3 possible fix(es)".
        FixesStatus = Fixes.Count == 0
            ? "Nothing to fix from the last check. Run the threat check; fixes appear here when a finding can be fixed."
            : ChangesEnabled
                ? $"{Fixes.Count} possible fix(es). Each one shows exactly what it changes and asks you first; most can be undone below."
                : $"{Fixes.Count} possible fix(es), switched off: {ChangesOffReason}";
    }

    /// <summary>
    /// Empty without a fix engine; otherwise one UndoItem per stored record.
    /// </summary>
    private void RefreshUndo()
    {
        UndoList.Clear();
        if (_fixes is not null)
        {
            foreach (var record in _fixes.ListUndo())
            {
                UndoList.Add(new UndoItem(this, record));
            }
        }

        // New undo items have to pick up the current IsFixing state too.
        NotifyFixButtons();
    }

    /// <summary>Re-evaluates every fix and undo button's enabled state, so none stays
    /// available beside a running fix.</summary>
    private void NotifyFixButtons()
    {
        // Each item re-queries its own button state.
        foreach (var fix in Fixes)
        {
            fix.Refresh();
        }

        foreach (var item in UndoList)
        {
            item.Refresh();
        }
    }

    /// <summary>The confirmation asked before every fix: exactly what the fix will do, and
    /// whether it can be undone from this tab.</summary>
    public static string FixConfirmation(FixCandidate c) =>
        c.Title + "\n\n" +
        c.Preview + "\n\n" +
        (c.Kind is FixKind.RestoreFromQuarantine or FixKind.QuarantineFile
            ? "Argus cannot undo this itself; the text above says how."
            : "The old value is saved first, so you can undo it from this tab.") +
        "\n\nApply this fix?";

    /// <summary>
    /// Checks in this order: a fix engine exists, changes are enabled, the user confirms. Only then
    /// does IsFixing go true.
    /// </summary>
    public async Task ApplyFixAsync(FixCandidate c)
    {
        if (_fixes is null)
        {
            FixesStatus = "This host has no data folder, so fixes are not available.";
            return;
        }

        if (!ChangesEnabled)
        {
            // The host's reason is shown instead of applying.
            FixesStatus = ChangesOffReason;
            return;
        }

        // Declining leaves nothing changed and says so.
        if (!Confirm(FixConfirmation(c)))
        {
            FixesStatus = "Fix not applied.";
            return;
        }

        IsFixing = true;
        try
        {
            // Engine exceptions are not caught here and reach the caller. The finally block still
            // clears IsFixing.
            var result = await _fixes.ApplyAsync(c, CancellationToken.None);
            // A hint to re-run the check is added only when the fix was applied.
            FixesStatus = result.Message + (result.Applied ? " Run the threat check again to see the result." : "");
            // A fix that saved an undo record now shows it in the undo list.
            RefreshUndo();
        }
        finally
        {
            IsFixing = false;
        }
    }

    /// <summary>
    /// Same gates as ApplyFixAsync, but returns silently without an engine or when the user
    /// declines.
    /// </summary>
    public async Task UndoFixAsync(UndoRecord record)
    {
        if (_fixes is null)
        {
            return;
        }

        if (!ChangesEnabled)
        {
            FixesStatus = ChangesOffReason;
            return;
        }

        // Record titles appear in quotes in the question.
        if (!Confirm("Undo \"" + record.Title + "\"?\n\nThe previous setting is put back."))
        {
            return;
        }

        IsFixing = true;
        try
        {
            // The engine finds the record by its id.
            var result = await _fixes.UndoAsync(record.Id, CancellationToken.None);
            FixesStatus = result.Message;
            // The used record drops out of the list when the engine no longer lists it.
            RefreshUndo();
        }
        finally
        {
            IsFixing = false;
        }
    }

    // --- The finding table's actions: each one a known action id, audited after it runs. ---

    private IReadOnlyList<ThreatActionButton> BuildActions(Finding f)
    {
        // Action ids missing from SecurityActions.All are dropped, so a finding never shows a
        // button that does nothing.
        return f.RecommendedActions
            .Where(SecurityActions.All.ContainsKey)
            .Select(id =>
            {
                // Label and description come from the catalogue; each button's command captures
                // its own id.
                var action = SecurityActions.All[id];
                return new ThreatActionButton(id, action.Label, action.Description,
                    new RelayCommand(() => RunAction(id)));
            })
            .ToList();
    }

    /// <summary>
    /// Unrecognised ids that are not host-owned, and host pages the host refuses to open, return
    /// without an audit entry. Only actions that ran are audited.
    /// </summary>
    public void RunAction(string id)
    {
        try
        {
            switch (id)
            {
                case "OPEN_WINDOWS_SECURITY":
                    SecurityLauncher.OpenUri("windowsdefender:");
                    break;
                case "RUN_DEFENDER_SCAN":
                    // Selecting the scan tab also refreshes the lookup text through
                    // OnSelectedTabChanged.
                    SelectedTab = ScanTab;
                    break;
                case "OPEN_WINDOWS_UPDATE":
                    SecurityLauncher.OpenUri("ms-settings:windowsupdate");
                    break;
                case "REVIEW_HOSTS_FILE":
                    SecurityLauncher.RevealHostsFile();
                    break;
                case "OPEN_TASK_SCHEDULER":
                    SecurityLauncher.OpenConsole("taskschd.msc");
                    break;
                case "OPEN_SERVICES":
                    SecurityLauncher.OpenConsole("services.msc");
                    break;
                case "OPEN_PROXY_SETTINGS":
                    SecurityLauncher.OpenUri("ms-settings:network-proxy");
                    break;
                default:
                    // Only ids the host owns are passed on to it.
                    if (!SecurityActions.HostOwned.Contains(id))
                    {
                        return;
                    }

                    // A false result means the host did not open the page, so nothing is audited.
                    if (!_host.OpenHostPage(id))
                    {
                        return;
                    }

                    break;
            }

            // Every handled action is audited by id.
            _host.Audit("ActionInvoked", new { action = id, module = "argus.security" });
        }
        catch (Exception ex)
        {
            // Launch errors are shown as a warning box and are not audited.
            Win.MessageBox.Show(ex.Message, Title, Win.MessageBoxButton.OK, Win.MessageBoxImage.Warning);
        }
    }
}
