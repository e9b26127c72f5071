/*
 * Reports whether a reboot is pending and when an update was last installed. It checks three
 * registry markers for a pending reboot, then reads Windows Update Agent history on a worker task
 * bounded by a 30-second wait. Registry access errors, COM errors and timeouts are stored as text
 * inside the returned status instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Platform.Core.Inventory;

namespace Platform.Windows;

/// <summary>
/// Reports whether a reboot is pending, from the registry markers left by
/// servicing, Windows Update and pending file renames, and when an update was
/// last installed successfully, from the Windows Update Agent history reached
/// through late-bound COM by ProgID.
/// </summary>
public sealed class UpdateCollector
{
    public async Task<Collected<UpdateStatus>> CollectAsync(CancellationToken ct)
    {
        var reasons = new List<string>();
        // Stays null when registry access is denied, so "unknown" is distinguished from "no reboot
        // pending".
        bool? pending = null;
        try
        {
            // The 64-bit view makes a 32-bit process read the real keys rather than the redirected
            // ones.
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using (var cbs = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) { if (cbs != null) reasons.Add("Component servicing"); }
            using (var wu = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) { if (wu != null) reasons.Add("Windows Update"); }
            // The value counts only when it is a non-empty string array.
            using (var sm = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                if (sm?.GetValue("PendingFileRenameOperations") is string[] ops && ops.Length > 0) reasons.Add("Pending file rename operations");
            pending = reasons.Count > 0;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException) { reasons.Add(ex.Message); }

        DateTimeOffset? last = null;
        string? histError = null;
        var history = Task.Run(LastSuccessfulInstall, ct);
        // If ct is cancelled, the delay task finishes first and the timeout message is reported.
        // The history task is not awaited further, and the COM call keeps running.
        if (await Task.WhenAny(history, Task.Delay(TimeSpan.FromSeconds(30), ct)) == history)
        {
            // Awaiting rethrows any exception raised inside the history query.
            try { last = await history; }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { histError = "Windows Update history unavailable: " + ex.Message; }
        }
        else
            histError = "Windows Update history did not respond within 30 seconds.";
        return Collected<UpdateStatus>.Ok(new UpdateStatus(pending, reasons, last, histError));
    }

    private static DateTimeOffset? LastSuccessfulInstall()
    {
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update Agent not registered."))!;
        dynamic searcher = session.CreateUpdateSearcher();
        int count = searcher.GetTotalHistoryCount();
        if (count == 0) return null;
        // Reads at most 200 entries from index 0, so a count of 350 yields 200.
        dynamic items = searcher.QueryHistory(0, Math.Min(count, 200));
        DateTime? best = null;
        foreach (dynamic h in items)
        {
            if ((int)h.Operation != 1 || ((int)h.ResultCode != 2 && (int)h.ResultCode != 3)) continue;
            DateTime date = h.Date;
            if (best is null || date > best) best = date;
        }
        // The stored date is labelled UTC without any conversion, giving an offset of zero.
        return best is { } b ? new DateTimeOffset(DateTime.SpecifyKind(b, DateTimeKind.Utc)) : null;
    }
}
