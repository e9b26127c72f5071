using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// A recorded install: everything that appeared between two snapshots.
/// </summary>
public static class InstallTrace
{
    /// <summary>The <see cref="FootprintSnapshot.Kind"/> this tool stamps on its own recordings.</summary>
    public const string Kind = "trace";

    /// <summary>
    /// What a recorded install means, once Windows's own bookkeeping is taken off it.
    /// </summary>
    public static FootprintSnapshot Build(
        FootprintSnapshot before, FootprintSnapshot after, string appKey, string appName, string windowsDir)
    {
        // Only items new since "before" are kept, then Windows-folder items, shared container
        // folders and protected registry leaves are dropped.
        var kept = Footprints.Diff(before, after).Added.Where(i => Keep(i, windowsDir)).ToList();
        // The trace inherits the cap flag of either snapshot, so a capped recording stays marked
        // as incomplete.
        return new FootprintSnapshot(appKey, appName, Kind, DateTimeOffset.UtcNow, kept, before.Truncated || after.Truncated);
    }

    /// <summary>
    /// True when this item could plausibly be the program's own, and worth reporting.
    /// </summary>
    private static bool Keep(FootprintItem i, string windowsDir)
    {
        switch (i.Kind)
        {
            case FootprintKind.Folder:
            case FootprintKind.File:
                // Folders and files under the Windows directory are treated as system bookkeeping,
                // not the program's own.
                if (Footprints.IsInside(i.Id, windowsDir))
                {
                    return false;
                }
                var name = Path.GetFileName(i.Id.TrimEnd('\\'));
                // Only folders are checked against shared containers; a file with such a name is
                // still kept.
                return !(i.Kind == FootprintKind.Folder && LeftoverScanner.SharedContainers.Contains(name));
        }
        if (i.Kind == FootprintKind.RegistryKey)
        {
            // Only the last path segment is compared, so a protected leaf name is dropped wherever
            // it sits in the hive.
            var leaf = i.Id.Split('\\').Last();
            return !RegistryLeftoverRules.ProtectedKeys.Contains(leaf);
        }
        // Services, scheduled tasks, startup entries and any other kind pass unfiltered.
        return true;
    }

    /// <summary>
    /// What this trace proves that is still there, as removal candidates of the
    /// tool's own kind.
    /// </summary>
    public static IReadOnlyList<LeftoverCandidate> Candidates(
        FootprintSnapshot trace,
        Func<FootprintItem, bool> stillPresent,
        string windowsDir,
        IReadOnlyList<string> protectedPaths)
    {
        var detail = "Recorded by the install trace: it appeared while this program was installed.";
        var output = new List<LeftoverCandidate>();

        foreach (var i in trace.Items)
        {
            // Only what is still present counts, and nothing under the Windows folder.
            if (!stillPresent(i) || Footprints.IsInside(i.Id, windowsDir))
            {
                continue;
            }
            // Any item inside a protected path is skipped, whatever its kind.
            if (protectedPaths.Any(p => Footprints.IsInside(i.Id, p)))
            {
                continue;
            }
            switch (i.Kind)
            {
                case FootprintKind.Folder:
                    output.Add(new LeftoverCandidate(LeftoverKind.Folder, i.Id, LeftoverConfidence.High,
                        detail, i.Detail, i.Size, ScanLevel.Safe, RemovalRoute.Quarantine));
                    break;
                case FootprintKind.RegistryKey:
                    output.Add(new LeftoverCandidate(LeftoverKind.RegistryKey, i.Id, LeftoverConfidence.High,
                        detail, i.Detail, null, ScanLevel.Safe,
                        i.Id.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase) ? RemovalRoute.ExportThenDelete : RemovalRoute.HelperVmPending));
                    break;
                case FootprintKind.Service:
                    output.Add(new LeftoverCandidate(LeftoverKind.Service, i.Id, LeftoverConfidence.High,
                        detail, i.Detail, null, ScanLevel.Safe, RemovalRoute.HelperVmPending));
                    break;
                case FootprintKind.ScheduledTask:
                    output.Add(new LeftoverCandidate(LeftoverKind.ScheduledTask, i.Id, LeftoverConfidence.High,
                        detail, i.Detail, null, ScanLevel.Safe, RemovalRoute.HelperVmPending));
                    break;
                case FootprintKind.RunEntry:
                    // A startup entry becomes a registry value candidate, not a key.
                    output.Add(new LeftoverCandidate(LeftoverKind.RegistryValue, i.Id, LeftoverConfidence.High,
                        detail, i.Detail, null, ScanLevel.Safe, RemovalRoute.HelperVmPending));
                    // The File kind has no case here, so files never become candidates themselves;
                    // only their folders do.
                    break;
            }
        }
        return output;
    }

    /// <summary>One line describing the trace, in the order a person cares about.</summary>
    public static string Describe(FootprintSnapshot t)
    {
        var parts = new List<string>();
        void AddCount(FootprintKind k, string one, string many)
        {
            var c = t.Count(k);
            if (c > 0)
            {
                parts.Add($"{c} {(c == 1 ? one : many)}");
            }
        }
        // This call order fixes the order of the parts in the line, folders first.
        AddCount(FootprintKind.Folder, "folder", "folders");
        AddCount(FootprintKind.File, "file", "files");
        AddCount(FootprintKind.RegistryKey, "registry key", "registry keys");
        AddCount(FootprintKind.Service, "service", "services");
        AddCount(FootprintKind.ScheduledTask, "scheduled task", "scheduled tasks");
        AddCount(FootprintKind.RunEntry, "startup entry", "startup entries");
        return parts.Count == 0
            ? "nothing new recorded"
            : string.Join(", ", parts) + (t.Truncated ? " (capped)" : "");
    }
}

/// <summary>One UserAssist record: a shortcut Windows saw someone launch.</summary>
public sealed record UserAssistEntry(string Path, DateTimeOffset? LastRun, int RunCount);
