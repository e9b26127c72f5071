/*
 * Builds a list of proposed fixes from a threat report, plus records that describe undo entries
 * and the results of start-up, task and proxy changes. Plan takes findings of Low severity or
 * higher, most severe first. It maps each known rule id to candidates: turning off a user start-up
 * entry or a scheduled task, resetting the proxy, or administrator-only guidance. From High upward
 * it also adds Defender quarantine candidates for each linked file. Every candidate passes through
 * Emit, which keeps only the first one for each id, ignoring case. QuarantineFor and RestoreFor
 * also build single candidates on their own.
 */
using System.Text.Json.Serialization;

using Platform.Core;
using Platform.Core.Diagnostics;

namespace Platform.Security;

/// <summary>One undo entry: a change made, what it was before, and whether it can be undone.</summary>
public sealed record UndoRecord(
    string Id,
    FixKind Kind,
    string RuleId,
    string Title,
    DateTimeOffset At,
    Dictionary<string, string> Before,
    bool Undone = false,
    string? ManualUndo = null)
{
    /// <summary>Changes that can be undone in this app: not already undone and not only undoable by hand.</summary>
    [JsonIgnore]
    public bool CanUndo => !Undone && ManualUndo is null;
}

/// <summary>What a start-up switch change left behind.</summary>
public sealed record StartupSwitchResult(bool Done, string? BeforeBase64, string Message);

/// <summary>What a scheduled-task enabled change left behind.</summary>
public sealed record TaskSwitchResult(bool Done, bool WasEnabled, string Message);

/// <summary>Proxy values captured before they were replaced.</summary>
public sealed record ProxyValues(int? ProxyEnable, string? ProxyServer, string? AutoConfigUrl);

/// <summary>Turns findings into plan entries, one per change. No registry, task or file change happens in this class.</summary>
public static class FixPlanner
{
    /// <summary>
    /// Location key that LocationOf returns for HKCU\ paths; it becomes part of the candidate id
    /// and is passed as its second target, e.g. "startup:RunHkcu:Foo" for an entry named Foo.
    /// </summary>
    public const string StartupUser = "RunHkcu";

    public const string StartupFolderUser = "StartupFolderUser";

    /// <summary>
    /// Passed as the openAction of administrator candidates; the THR-011 candidate passes null, so
    /// it has no open action.
    /// </summary>
    private const string ActionOpenStartup = "OPEN_STARTUP";
    private const string ActionOpenTaskScheduler = "OPEN_TASK_SCHEDULER";
    private const string ActionOpenServices = "OPEN_SERVICES";
    private const string ActionReviewHostsFile = "REVIEW_HOSTS_FILE";

    /// <summary>Everything the plan can propose, most serious finding first, no duplicate ids.</summary>
    public static IReadOnlyList<FixCandidate> Plan(ThreatReport report, ThreatInputs inputs)
    {
        // list keeps emit order; seen holds ids case-insensitively, so "task:\A" and "task:\a"
        // count as one candidate.
        var list = new List<FixCandidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // OrderByDescending is stable, so findings of equal severity keep report order. Order
        // matters because Emit keeps the first candidate per id: a duplicate id from a later
        // finding is dropped, and the kept candidate carries the earlier finding's rule id.
        foreach (var finding in report.Findings.Where(f => f.Severity >= Severity.Low).OrderByDescending(f => f.Severity))
        {
            switch (finding.RuleId)
            {
                case "THR-006":
                    foreach (var a in FindingLinks.AutostartsOf(finding, inputs))
                    {
                        // Only the user's own run key or own startup folder give a key. Any other
                        // location, such as an HKLM run key, gets administrator guidance instead
                        // of a switch candidate.
                        var key = LocationOf(a.Where);
                        if (key is not null)
                            Emit(new FixCandidate($"startup:{key}:{a.Name}", FixKind.DisableStartupEntry, finding.RuleId,
                                $"Turn off start-up entry \"{a.Name}\"",
                                $"Turns off \"{a.Name}\" ({a.Where}) with the same switch Task Manager uses. The program and its entry stay on the PC; you can turn it back on from Undo here or from Task Manager, Startup apps.",
                                a.Name, key, null, null), list, seen);
                        else
                            Emit(Admin($"startup-admin:{a.Name}", finding.RuleId, $"Start-up entry \"{a.Name}\" starts for all users",
                                $"\"{a.Name}\" ({a.Where}) starts for every user.",
                                "Changing a start-up entry for all users needs administrator rights. Open Task Manager, Startup apps, as an administrator.",
                                ActionOpenStartup), list, seen);
                    }
                    break;
                case "THR-009":
                    foreach (var t in FindingLinks.TasksOf(finding, inputs))
                    {
                        // Tasks under \Microsoft\ get guidance only, e.g. "\Microsoft\Windows\X"
                        // gives id "task-admin:\Microsoft\Windows\X"; any other path becomes the
                        // disable candidate's target.
                        if (t.TaskPath.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase))
                            Emit(Admin($"task-admin:{t.TaskPath}", finding.RuleId, $"Scheduled task \"{t.Name}\" belongs to Windows' task folder",
                                $"Task {t.TaskPath} is in Windows' own folder.",
                                "Tasks in Windows' own folder need administrator rights to change. Open Task Scheduler as an administrator.",
                                ActionOpenTaskScheduler), list, seen);
                        else
                            Emit(new FixCandidate($"task:{t.TaskPath}", FixKind.DisableScheduledTask, finding.RuleId,
                                $"Turn off scheduled task \"{t.Name}\"",
                                $"Turns off the task {t.TaskPath} (it will no longer run {t.ActionPath}). Nothing is deleted; Undo turns it back on. Tasks that belong to other accounts cannot be changed from here.",
                                t.TaskPath, null, null, null), list, seen);
                    }
                    break;
                // THR-010, THR-011 and THR-008 each give one administrator candidate whose id is
                // built from the finding title, so two findings with the same title produce one
                // candidate.
                case "THR-010":
                    Emit(Admin($"service-admin:{finding.Title}", finding.RuleId, finding.Title,
                        "A Windows service.",
                        "Changing a service needs administrator rights. Open Services as an administrator.", ActionOpenServices), list, seen);
                    break;
                case "THR-011":
                    Emit(Admin($"hijack-admin:{finding.Title}", finding.RuleId, finding.Title,
                        "A Windows start-up hijack point in the registry.",
                        "These values are in HKEY_LOCAL_MACHINE and need administrator rights. Review them in Registry Editor started as an administrator, or ask Windows Security to scan.", null), list, seen);
                    break;
                case "THR-008":
                    Emit(Admin($"hosts-admin:{finding.Title}", finding.RuleId, finding.Title,
                        finding.Evidence.FirstOrDefault()?.Summary ?? "A hosts file redirection.",
                        "The hosts file can only be edited as an administrator. Show it in Explorer, open it with Notepad as an administrator and remove the line yourself.",
                        ActionReviewHostsFile), list, seen);
                    break;
                case "THR-012":
                    {
                        // With no network snapshot, whether Network or its Value is null, no proxy
                        // candidate is offered.
                        var n = inputs.Network?.Value;
                        if (n is not null)
                        {
                            // Offers a reset only while a proxy or a proxy script is active now,
                            // not just because the finding reported one earlier.
                            if (n.ProxyEnabled || !string.IsNullOrWhiteSpace(n.AutoConfigUrl))
                            {
                                // The evidence must also name ProxyEnable or AutoConfigURL as a
                                // case-sensitive prefix; a finding about the proxy server address
                                // alone gives nothing. The fixed id "proxy:user" allows at most
                                // one such candidate per plan.
                                if (finding.Evidence.Any(e =>
                                        e.Summary.StartsWith("ProxyEnable", StringComparison.Ordinal) ||
                                        e.Summary.StartsWith("AutoConfigURL", StringComparison.Ordinal)))
                                    Emit(new FixCandidate("proxy:user", FixKind.ResetProxy, finding.RuleId,
                                        "Turn off the proxy and the proxy script for this user",
                                        "Sets ProxyEnable to 0 and removes AutoConfigURL in your own Internet Settings (HKEY_CURRENT_USER). The proxy address stays saved; Undo puts back exactly the values it replaced. If your work or school requires a proxy, do not do this.",
                                        null, null, null, null), list, seen);
                            }
                        }
                    }
                    break;
            }
            // Quarantine is offered only from High upward and for every rule, including rules
            // with no switch case. It runs after the rule's own candidates, so for the same
            // finding those come first in the list.
            if (finding.Severity >= Severity.High)
                foreach (var file in FindingLinks.FilesOf(finding, inputs))
                    Emit(QuarantineFor(file, finding.RuleId), list, seen);
        }
        // May be empty when no finding reaches Low or no rule yields a candidate.
        return list;
    }

    /// <summary>A hand-over of one file to Microsoft Defender for quarantine.</summary>
    public static FixCandidate QuarantineFor(string file, string ruleId) => new(
        "quarantine:" + file,
        FixKind.QuarantineFile,
        ruleId,
        $"Ask Defender to quarantine {Path.GetFileName(file)}",
        $"Microsoft Defender scans {file} and deals with any threat it finds in its usual way (usually quarantine). If Defender finds nothing, nothing changes. Undo is in Windows Security, Protection history.",
        file, null, null, null);

    /// <summary>A put-it-back for one Defender quarantine item.</summary>
    public static FixCandidate RestoreFor(QuarantineItem item) => new(
        "restore:" + item.ThreatName + ":" + item.File,
        FixKind.RestoreFromQuarantine,
        "QUARANTINE",
        $"Restore \"{item.ThreatName}\" from quarantine",
        $"Microsoft Defender puts {item.File ?? "the quarantined file"} back where it was. A restored threat can harm this PC again: only do this for a file you know is safe. To quarantine it again, scan it with Defender.",
        item.ThreatName, item.File, null, null);

    /// <summary>
    /// Administrator candidates carry no change targets; the reason and the optional open action
    /// take the last two slots instead.
    /// </summary>
    private static FixCandidate Admin(string id, string ruleId, string title, string preview, string reason, string? openAction) =>
        new(id, FixKind.NeedsAdministrator, ruleId, title, preview, null, null, reason, openAction);

    /// <summary>The user's own run key or the user's own startup folder; null for anything else.</summary>
    private static string? LocationOf(string where) =>
        where.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase) ? StartupUser :
        where.Equals("Startup folder (this user)", StringComparison.OrdinalIgnoreCase) ? StartupFolderUser : null;

    private static void Emit(FixCandidate c, List<FixCandidate> list, HashSet<string> seen)
    {
        // HashSet.Add returns false for an id already present, so a later candidate with the same
        // id is dropped even if its title or rule differ.
        if (seen.Add(c.Id)) list.Add(c);
    }
}
