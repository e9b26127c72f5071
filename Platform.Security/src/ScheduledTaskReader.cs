using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Platform.Core.Inventory;
using Platform.Core.Monitoring;
using Platform.Windows;

namespace Platform.Security;

/// <summary>
/// Reads the Task Scheduler tree through its COM interface (Schedule.Service) —
/// the same interface the schtasks tool uses, but structured and lossless. Tasks
/// or whole folders that Windows withholds from this account are not dropped
/// silently: they are counted and reported in the notes, because leaving them out
/// without a word would under-report persistence.
/// </summary>
public static class ScheduledTaskReader
{
    // Same ceiling as the other walkers: every execution begins with a signature
    // check, which settles whether a task runs Microsoft's own files.
    public const int MaxSignatureChecks = 300;

    /// <summary>Everything a per-task COM access can throw when a task or a whole
    /// folder is withheld from this account: COM's own HRESULT exceptions, a denied
    /// call, and the casts a half-exposed object fails. Each costs one task or one
    /// folder.</summary>
    private static bool Com(Exception e) =>
        e is COMException or UnauthorizedAccessException or
             Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException;

    public static Collected<IReadOnlyList<ScheduledTaskSubject>> Read(SignatureVerifier signatures,
        ThreatEnvironment env, List<string> notes, CancellationToken ct)
    {
        var raws = new List<Raw>();
        // A one-element array so the recursive Walk can bump one shared counter; it counts
        // withheld tasks and folders together, not tasks alone.
        var unreadable = new[] { 0 };
        try
        {
            var type = Type.GetTypeFromProgID("Schedule.Service");
            if (type is null)
                return Collected<IReadOnlyList<ScheduledTaskSubject>>.Fail("Task Scheduler is not available on this PC.");

            dynamic service = Activator.CreateInstance(type)!;
            service.Connect();
            Walk(service.GetFolder("\\"), raws, unreadable, ct);
        }
        catch (Exception e) when (Com(e))
        {
            return Collected<IReadOnlyList<ScheduledTaskSubject>>.Fail(
                "Task Scheduler could not be read: " + e.Message.Trim());
        }

        // Nothing read while something was refused means the listing is empty only because of
        // rights, so it is reported as a failure instead of an empty success.
        if (raws.Count == 0 && unreadable[0] > 0)
            return Collected<IReadOnlyList<ScheduledTaskSubject>>.Fail(
                "Task Scheduler refused to show the tasks to this user (it can need administrator rights).");

        if (unreadable[0] > 0)
            notes.Add($"{unreadable[0]} scheduled tasks or folders belong to other accounts and could not be read.");

        var budget = new SignatureBudget(signatures, env.WindowsDir, MaxSignatureChecks);
        var items = new List<ScheduledTaskSubject>();
        foreach (var r in raws)
        {
            ct.ThrowIfCancellationRequested();
            var path = ProgramPath.Extract(r.Exe, env.WindowsDir);
            // Actions whose command yields no program path are left out of the items and not
            // counted anywhere.
            if (path != null)
            {
                bool exists = File.Exists(path);
                // A missing file is never sent to the budget, so it uses none of the
                // MaxSignatureChecks allowance.
                var sig = exists ? budget.Check(path) : SignatureInfo.NotChecked;
                items.Add(new ScheduledTaskSubject(r.TaskPath, path, exists, r.Enabled, r.Hidden,
                    sig.State, sig.Signer, sig.Tampered, sig.IsMicrosoft));
            }
        }

        if (budget.Skipped > 0)
            notes.Add($"{budget.Skipped} scheduled-task programs were not signature-checked (limit {MaxSignatureChecks} files per run).");

        return Collected<IReadOnlyList<ScheduledTaskSubject>>.Ok(items);
    }

    private static void Walk(dynamic folder, List<Raw> raws, int[] unreadable, CancellationToken ct)
    {
        // Checked at every folder level, so cancelling stops a deep tree before the next folder is
        // enumerated.
        ct.ThrowIfCancellationRequested();
        try
        {
            // GetTasks(1) passes TASK_ENUM_HIDDEN, so tasks marked hidden are listed too; without
            // it they would vanish from the report while Raw still records Hidden.
            foreach (dynamic task in (System.Collections.IEnumerable)folder.GetTasks(1))
            {
                try
                {
                    string path = task.Path;
                    bool enabled = task.Enabled;
                    // A single failing property here (path, definition, settings or an action)
                    // drops the whole task and counts it once, rather than keeping a half-read
                    // task.
                    dynamic definition = task.Definition;
                    bool hidden = definition.Settings.Hidden;
                    foreach (dynamic action in (System.Collections.IEnumerable)definition.Actions)
                    {
                        // 0 = TASK_ACTION_EXEC
                        if ((int)action.Type == 0)
                            raws.Add(new Raw(path, enabled, hidden, (string)action.Path));
                    }
                }
                catch (Exception e) when (Com(e)) { unreadable[0]++; }
            }
        }
        catch (Exception e) when (Com(e)) { unreadable[0]++; }   // folder itself is not visible to this account

        // Subfolders are walked even when this folder's tasks were refused, so one hidden folder
        // costs only itself and not the branch beneath it.
        try
        {
            // GetFolders(0) passes zero flags; the argument is unused by the API but must be
            // given.
            foreach (dynamic sub in (System.Collections.IEnumerable)folder.GetFolders(0))
                Walk(sub, raws, unreadable, ct);
        }
        catch (Exception e) when (Com(e)) { unreadable[0]++; }
    }

    private sealed record Raw(string TaskPath, bool Enabled, bool Hidden, string? Exe);
}
