/*
 * Applies one chosen security fix at a time, writes a JSON undo record for it into a per-module
 * folder, and later replays those records to put the old setting back. ApplyAsync and UndoAsync
 * share one single-slot semaphore, so a second fix or undo that arrives while one is running is
 * turned away at once rather than queued. Quarantine and restore go through Microsoft Defender and
 * leave records whose undo is manual text only. Start-up entries, scheduled tasks and the proxy
 * are changed through swappable switch interfaces, with SystemStartupSwitch and SystemTaskSwitch
 * as the Windows implementations of the first two.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Platform.Windows;

namespace Platform.Security;

/// <summary>
/// Applies one approved fix candidate, records what it changed so the change can be taken back,
/// and undoes records on request.
/// </summary>
/// <remarks>
/// Every fix is refused while changes are off or while it needs administrator rights. A
/// successful fix writes a numbered <see cref="UndoRecord"/> into the module's data folder
/// before the change is reported as applied.
/// </remarks>
public sealed class FixEngine
{
    /// <summary>What an administrator does by hand to undo a quarantine action.</summary>
    public const string ManualQuarantineUndo =
        "Open Windows Security, Protection history, pick the item and choose Restore. " +
        "Argus cannot undo what Defender quarantined.";

    /// <summary>What an administrator does by hand to undo a definitions restore.</summary>
    public const string ManualRestoreUndo =
        "Scan the file again (Scan tab, custom scan); Microsoft Defender quarantines it again if it is a threat.";

    /// <summary>
    /// Module data directory; undo records live under its modules/security-undo subfolder.
    /// </summary>
    private readonly string _data;
    /// <summary>
    /// Asked afresh on every apply and undo, so changes can be switched off without rebuilding the
    /// engine.
    /// </summary>
    private readonly Func<bool> _changesEnabled;
    /// <summary>
    /// Text returned to the caller when _changesEnabled says no.
    /// </summary>
    private readonly Func<string> _offReason;
    private readonly DefenderActions _defender;
    private readonly IStartupSwitch _startup;
    private readonly ITaskSwitch _tasks;
    private readonly IProxyStore _proxy;
    /// <summary>
    /// Passed to every Defender scan and restore call as their time limit.
    /// </summary>
    private readonly TimeSpan _scanTimeout;
    /// <summary>
    /// Optional audit sink taking an event name and an anonymous payload; every call site uses ?.
    /// so null simply means no auditing.
    /// </summary>
    private readonly Action<string, object?>? _audit;
    /// <summary>
    /// Supplies the record timestamp and thus the sortable prefix of each undo id.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Single-slot gate shared by ApplyAsync and UndoAsync, so at most one change or undo runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>Creates an engine for one module's data directory.</summary>
    public FixEngine(
        string dataDirectory,
        Func<bool> changesEnabled,
        Func<string> offReason,
        DefenderActions defender,
        IStartupSwitch startup,
        ITaskSwitch tasks,
        IProxyStore proxy,
        TimeSpan scanTimeout,
        Action<string, object?>? audit = null,
        Func<DateTimeOffset>? clock = null)
    {
        _data = dataDirectory;
        _changesEnabled = changesEnabled;
        _offReason = offReason;
        _defender = defender;
        _startup = startup;
        _tasks = tasks;
        _proxy = proxy;
        _scanTimeout = scanTimeout;
        _audit = audit;
        // Without an injected clock, local time with its offset is used.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>The undo folder for one module data directory.</summary>
    public static string UndoFolder(string dataDirectory)
    { return Path.Combine(dataDirectory, "modules", "security-undo"); }

    /// <summary>The undo folder this engine writes to.</summary>
    public string UndoFolderPath => UndoFolder(_data);

    /// <summary>
    /// Applies one fix. Refuses while changes are off, while the fix needs administrator rights,
    /// or while another fix is running.
    /// </summary>
    public async Task<FixResult> ApplyAsync(FixCandidate c, CancellationToken ct)
    {
        // The switch and admin checks run before the semaphore, so a refused fix never takes the
        // slot.
        if (!_changesEnabled())
        { return Refuse("FixRefused", c, _offReason()); }
        if (c.NeedsAdministrator)
        { return Refuse("FixRefused", c, c.AdminReason ?? "This change needs administrator rights."); }
        // A zero timeout makes WaitAsync return false at once when the slot is taken, and
        // CancellationToken.None keeps cancellation from throwing here; this result is not flagged
        // Refused.
        if (!await _one.WaitAsync(0, CancellationToken.None))
        {
            return new FixResult(false, "Another fix is still running.");
        }
        try
        {
            FixResult r;
            switch (c.Kind)
            {
                case FixKind.QuarantineFile:
                    r = await QuarantineAsync(c, ct);
                    break;
                case FixKind.RestoreFromQuarantine:
                    r = await RestoreAsync(c, ct);
                    break;
                case FixKind.DisableStartupEntry:
                    r = await DisableStartupAsync(c, ct);
                    break;
                case FixKind.DisableScheduledTask:
                    r = await DisableTaskAsync(c, ct);
                    break;
                case FixKind.ResetProxy:
                    r = ResetProxy(c);
                    break;
                default:
                    // Any kind without a case here, including future enum values, is refused
                    // rather than attempted.
                    r = new FixResult(false, "This fix is not available.", Refused: true);
                    break;
            }
            // Audited with the undo id, which stays null for failed fixes.
            _audit?.Invoke(r.Applied ? "SecurityFixApplied" : "SecurityFixNotApplied", new { Kind = c.Kind.ToString(), c.RuleId, r.UndoId });
            return r;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or JsonException or InvalidOperationException)
        {
            // Only the listed exception types are turned into a failed result; anything else, such
            // as cancellation, propagates after the finally releases the slot.
            _audit?.Invoke("SecurityFixFailed", new { Kind = c.Kind.ToString(), c.RuleId });
            return new FixResult(false, "The fix did not complete: " + e.Message);
        }
        finally
        { _one.Release(); }
    }

    /// <summary>
    /// Shared by both pre-checks: audit under the given event name, then a result with Refused set.
    /// </summary>
    private FixResult Refuse(string evt, FixCandidate c, string reason)
    {
        _audit?.Invoke(evt, new { Kind = c.Kind.ToString(), c.RuleId });
        return new FixResult(false, reason, Refused: true);
    }

    /// <summary>
    /// Builds the record id from a 17-digit millisecond timestamp, the kind name and a short hash
    /// of the candidate id, so ids sort by time and name the fix kind.
    /// </summary>
    private UndoRecord NewRecord(FixCandidate c, Dictionary<string, string?> before, string? manual = null)
    {
        var at = _clock();
        // SHA-256 gives 64 hex characters; only the first 8, lowercased, are kept.
        var idHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(c.Id))).Substring(0, 8).ToLowerInvariant();
        var id = at.ToString("yyyyMMddHHmmssfff") + "-" + c.Kind + "-" + idHash;
        return new UndoRecord(id, c.Kind, c.RuleId, c.Title, at, before, false, manual);
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the final name, so a reader never sees a
    /// half-written JSON file; UndoAsync reuses this to overwrite a record with Undone set.
    /// </summary>
    private void Write(UndoRecord r)
    {
        Directory.CreateDirectory(UndoFolderPath);
        var path = Path.Combine(UndoFolderPath, r.Id + ".json");
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(r, Json));
        File.Move(tmp, path, true);
    }

    private async Task<FixResult> QuarantineAsync(FixCandidate c, CancellationToken ct)
    {
        var file = c.Target;
        // A null, empty or vanished path ends here before Defender is called.
        if (file is null || file.Length == 0 || !File.Exists(file))
        {
            return new FixResult(false, "The file is no longer there, so there is nothing to quarantine.");
        }
        // Defender decides; the engine itself never moves or deletes the file.
        var scan = await _defender.CustomScanAsync(file, _scanTimeout, ct);
        switch (scan.Outcome)
        {
            case DefenderScanOutcome.Clean:
                return new FixResult(false,
                    "Microsoft Defender found no threat in this file, so nothing was changed. " +
                    "Argus never quarantines a file Defender does not call a threat.");
            // The record is written only after Defender has acted, and it carries the manual-undo
            // text, so UndoAsync will hand that text back instead of reverting.
            case DefenderScanOutcome.ThreatsFound:
                var rec = NewRecord(c, new Dictionary<string, string?> { ["file"] = file }, ManualQuarantineUndo);
                Write(rec);
                return new FixResult(true,
                    "Microsoft Defender found a threat and dealt with it in its usual way. " + ManualQuarantineUndo, rec.Id);
            // Any other scan outcome counts as not applied and passes the scan's own detail
            // through.
            default:
                return new FixResult(false, scan.Detail);
        }
    }

    private async Task<FixResult> RestoreAsync(FixCandidate c, CancellationToken ct)
    {
        // Checked first because the next call uses Target with the null-forgiving operator.
        if (!DefenderActions.IsValidThreatName(c.Target))
        { return new FixResult(false, "That is not a valid threat name."); }
        var restored = await _defender.RestoreAsync(c.Target!, c.Detail, _scanTimeout, ct);
        if (!restored.Updated)
        { return new FixResult(false, restored.Detail); }
        // Stores the threat name and the file path taken from Detail, plus manual-undo text, so
        // this record too is never undone automatically.
        var rec = NewRecord(c, new Dictionary<string, string?> { ["threat"] = c.Target, ["file"] = c.Detail },
            ManualRestoreUndo);
        Write(rec);
        return new FixResult(true, restored.Detail + " " + ManualRestoreUndo, rec.Id);
    }

    private async Task<FixResult> DisableStartupAsync(FixCandidate c, CancellationToken ct)
    {
        var name = c.Target;
        var loc = c.Detail;
        // Target is the entry name and Detail its location; both must be non-empty.
        if (name is null || name.Length == 0 || loc is null || loc.Length == 0)
        { return new FixResult(false, "The start-up entry is not fully described."); }

        // The entry is disabled before its record exists, so a failed Write below must be rolled
        // back.
        var done = await _startup.DisableAsync(name, loc, ct);
        if (!done.Done)
        { return new FixResult(false, done.Message); }
        // before holds the switch's Base64 snapshot of the prior state, or null when there was
        // none.
        var rec = NewRecord(c, new Dictionary<string, string?>
        {
            ["name"] = name,
            ["location"] = loc,
            ["before"] = done.BeforeBase64,
        });
        // The rollback uses CancellationToken.None so a cancelled caller cannot leave the entry
        // disabled with no record.
        try
        { Write(rec); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The undo record did not survive, so the change it describes must not survive either.
            await _startup.RestoreAsync(name, loc, done.BeforeBase64, CancellationToken.None);
            return new FixResult(false, "The undo record could not be saved, so the change was reverted: " + e.Message);
        }
        return new FixResult(true, "\"" + name + "\" no longer starts with Windows. Undo turns it back on.", rec.Id);
    }

    private async Task<FixResult> DisableTaskAsync(FixCandidate c, CancellationToken ct)
    {
        // A null target becomes an empty path, leaving the switch to report the failure.
        var done = await _tasks.DisableAsync(c.Target ?? "", ct);
        if (!done.Done)
        { return new FixResult(false, done.Message); }
        // wasEnabled is stored as bool.ToString(), "True" or "False", which UndoAsync compares
        // against bool.TrueString.
        var rec = NewRecord(c, new Dictionary<string, string?>
        {
            ["task"] = c.Target,
            ["wasEnabled"] = done.WasEnabled.ToString(),
        });
        try
        { Write(rec); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Re-enabled only when it was enabled before the fix, as undo does.
            if (done.WasEnabled) await _tasks.EnableAsync(c.Target ?? "", CancellationToken.None);
            return new FixResult(false, "The undo record could not be saved, so the change was reverted: " + e.Message);
        }
        return new FixResult(true,
            "\"" + c.Target + "\" no longer runs. It still exists in Task Scheduler; Undo turns it back on.", rec.Id);
    }

    /// <summary>
    /// Synchronous; the record is written before the registry change, the reverse of the start-up
    /// and task fixes.
    /// </summary>
    private FixResult ResetProxy(FixCandidate c)
    {
        var current = _proxy.Read();
        // A missing ProxyEnable is stored as null; undo parses it back with int.TryParse, so null
        // stays null.
        var rec = NewRecord(c, new Dictionary<string, string?>
        {
            ["proxyEnable"] = current.ProxyEnable?.ToString(),
            ["proxyServer"] = current.ProxyServer,
            ["autoConfigUrl"] = current.AutoConfigUrl,
        });
        // The undo record lands first, so the change is never made without one.
        Write(rec);
        try
        {
            // Sets ProxyEnable to 0 and clears the auto-config URL while keeping the server
            // string, so Undo has it to restore.
            _proxy.Write(new ProxyValues(0, current.ProxyServer, null));
        }
        catch
        {
            // The change did not happen, so the undo record describes nothing and is removed.
            TryDelete(rec.Id);
            // Rethrown so ApplyAsync's filter decides whether it becomes a failed result or
            // propagates.
            throw;
        }
        return new FixResult(true,
            "The proxy and the proxy script are turned off for this user. Restart your browser to be sure it notices. " +
            "Undo puts the old values back.",
            rec.Id);
    }

    /// <summary>
    /// Best effort: I/O and access errors while deleting are swallowed.
    /// </summary>
    private void TryDelete(string id)
    {
        try { File.Delete(Path.Combine(UndoFolderPath, id + ".json")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The recent undo records, newest first.</summary>
    public IReadOnlyList<UndoRecord> ListUndo()
    {
        // Reads every *.json record in the folder; files that cannot be read or parsed are
        // skipped, and a missing or unreadable folder yields an empty list.
        var list = new List<UndoRecord>();
        try
        {
            if (!Directory.Exists(UndoFolderPath)) { return list; }
            foreach (var file in Directory.EnumerateFiles(UndoFolderPath, "*.json"))
            {
                try
                {
                    var r = JsonSerializer.Deserialize<UndoRecord>(File.ReadAllText(file), Json);
                    if (r is not null) { list.Add(r); }
                }
                catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Sorted by the stored timestamp rather than by file name.
        return list.OrderByDescending(r => r.At).ToList();
    }

    /// <summary>Undoes one fix record by its id.</summary>
    public async Task<FixResult> UndoAsync(string undoId, CancellationToken ct)
    {
        // Refused undos are audited; other early exits below are not.
        if (!_changesEnabled())
        {
            _audit?.Invoke("SecurityUndoRefused", new { undoId });
            return new FixResult(false, _offReason(), Refused: true);
        }
        // Looks the id up by reading and parsing the whole folder on every call.
        var rec = ListUndo().FirstOrDefault(r => r.Id == undoId);
        if (rec is null)
        { return new FixResult(false, "That undo record was not found."); }
        if (rec.Undone)
        { return new FixResult(false, "This fix was already undone."); }
        // Quarantine and restore records carry manual text, which is returned as a not-applied
        // result without Refused set.
        if (rec.ManualUndo is not null)
        { return new FixResult(false, rec.ManualUndo); }
        // Taken only after the record checks, so those checks run while another fix may still hold
        // the slot.
        if (!await _one.WaitAsync(0, CancellationToken.None))
        {
            return new FixResult(false, "Another fix is still running.");
        }
        try
        {
            switch (rec.Kind)
            {
                case FixKind.DisableStartupEntry:
                    await _startup.RestoreAsync(rec.Before.GetValueOrDefault("name") ?? "",
                        rec.Before.GetValueOrDefault("location") ?? "",
                        rec.Before.GetValueOrDefault("before"), ct);
                    break;
                case FixKind.DisableScheduledTask:
                    // A task that was already disabled before the fix is left disabled; the record
                    // is still marked undone.
                    if (rec.Before.GetValueOrDefault("wasEnabled") == bool.TrueString)
                    { await _tasks.EnableAsync(rec.Before.GetValueOrDefault("task") ?? "", ct); }
                    break;
                case FixKind.ResetProxy:
                    // An unparsable or absent proxyEnable becomes null.
                    _proxy.Write(new ProxyValues(
                        int.TryParse(rec.Before.GetValueOrDefault("proxyEnable"), out var en) ? en : null,
                        rec.Before.GetValueOrDefault("proxyServer"),
                        rec.Before.GetValueOrDefault("autoConfigUrl")));
                    break;
                default:
                    // This return is inside the try, so the finally still releases the slot.
                    return new FixResult(false, "This fix cannot be undone from here.");
            }
            // Same id, so the original file is overwritten and a second undo is stopped by the
            // Undone check.
            Write(rec with { Undone = true });
            _audit?.Invoke("SecurityFixUndone", new { Kind = rec.Kind.ToString(), rec.RuleId, undoId });
            return new FixResult(true, "Undone: the previous setting is back.", undoId);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or InvalidOperationException)
        {
            _audit?.Invoke("SecurityUndoFailed", new { Kind = rec.Kind.ToString(), undoId });
            return new FixResult(false, "The undo did not complete: " + e.Message);
        }
        finally
        { _one.Release(); }
    }

    /// <summary>
    /// Enums are serialized by name, so Kind appears as text in the record files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>
/// The default start-up switch for per-user entries, built on the start-up inventory and the
/// module's signature verifier.
/// </summary>
public sealed class SystemStartupSwitch : IStartupSwitch
{
    /// <summary>
    /// Passed to every fresh StartupInventory that FindAsync builds.
    /// </summary>
    private readonly SignatureVerifier _signatures;

    /// <summary>Creates the switch over a signature verifier.</summary>
    public SystemStartupSwitch(SignatureVerifier signatures)
    { _signatures = signatures; }

    /// <summary>
    /// Returns null unless the location parses to one of the two per-user locations; otherwise it
    /// rescans the inventory and matches the name case-insensitively.
    /// </summary>
    private async Task<StartupItem?> FindAsync(string name, string location, CancellationToken ct)
    {
        if (!Enum.TryParse<StartupLocation>(location, out var loc)
            || loc is not (StartupLocation.RunHkcu or StartupLocation.StartupFolderUser))
        { return null; }
        var items = await new StartupInventory(_signatures).ReadAsync(ct);
        return items.FirstOrDefault(i => i.Location == loc
            && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public async Task<StartupSwitchResult> DisableAsync(string name, string location, CancellationToken ct)
    {
        // A null here covers both an entry that is gone and one outside the per-user locations.
        var item = await FindAsync(name, location, ct);
        if (item is null)
        { return new StartupSwitchResult(false, null, "The start-up entry was not found any more (or it is not a per-user entry)."); }
        try
        {
            // The returned bytes are the prior state; null is passed through as a null Base64
            // string.
            var before = StartupInventory.SetUserItemEnabled(item, false);
            return new StartupSwitchResult(true, before is null ? null : Convert.ToBase64String(before), "");
        }
        catch (InvalidOperationException e)
        { return new StartupSwitchResult(false, null, e.Message); }
    }

    /// <inheritdoc />
    public async Task RestoreAsync(string name, string location, string? beforeBase64, CancellationToken ct)
    {
        // Unlike DisableAsync, a missing entry throws InvalidOperationException, which UndoAsync
        // catches.
        var item = await FindAsync(name, location, ct)
            ?? throw new InvalidOperationException("The start-up entry was not found any more.");
        // A null snapshot is passed as null rather than decoded.
        StartupInventory.RestoreUserItem(item, beforeBase64 is null ? null : Convert.FromBase64String(beforeBase64));
    }
}

/// <summary>
/// The default scheduled-task switch, through the Task Scheduler's COM object via late binding.
/// </summary>
/// <remarks>
/// Where Windows does not let the current account change a task, the switch says so plainly.
/// </remarks>
public sealed class SystemTaskSwitch : ITaskSwitch
{
    /// <summary>
    /// The exception types that count as the COM call being denied or failing.
    /// </summary>
    private static bool Com(Exception e)
    { return e is COMException or UnauthorizedAccessException
        or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException; }

    /// <summary>
    /// Splits at the last backslash: "\Folder\Task" gives folder "\Folder" and name "Task", while
    /// "\Task" (cut 0) or "Task" (cut -1) both use the root folder "\".
    /// </summary>
    private static dynamic Get(string taskPath)
    {
        var type = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Task Scheduler is not available on this PC.");
        // Late-bound COM object created from the ProgID; members below are resolved at run time
        // through dynamic.
        dynamic service = Activator.CreateInstance(type)!;
        service.Connect();
        var cut = taskPath.LastIndexOf('\\');
        var folder = cut <= 0 ? "\\" : taskPath.Substring(0, cut);
        return service.GetFolder(folder).GetTask(taskPath.Substring(cut + 1));
    }

    /// <inheritdoc />
    public Task<TaskSwitchResult> DisableAsync(string taskPath, CancellationToken ct)
    {
        // The token only stops the work from starting; once running, the COM calls are not
        // cancelled.
        return Task.Run(() =>
        {
            try
            {
                dynamic task = Get(taskPath);
                // Read before writing so the caller learns whether the task was enabled before the
                // fix.
                bool wasEnabled = task.Enabled;
                task.Enabled = false;
                return new TaskSwitchResult(true, wasEnabled, "");
            }
            catch (Exception e) when (Com(e))
            {
                // COM failures become a Done=false result, with wasEnabled reported as false.
                return new TaskSwitchResult(false, false,
                    "Windows did not let this user change the task (it belongs to another account or needs administrator rights): " + e.Message.Trim());
            }
        }, ct);
    }

    /// <inheritdoc />
    public Task EnableAsync(string taskPath, CancellationToken ct)
    {
        // Failures here throw instead of returning a result, because EnableAsync returns no value.
        return Task.Run(() =>
        {
            try
            {
                dynamic task = Get(taskPath);
                task.Enabled = true;
            }
            catch (Exception e) when (Com(e))
            { throw new InvalidOperationException("Windows did not let this user change the task: " + e.Message.Trim()); }
        }, ct);
    }
}
