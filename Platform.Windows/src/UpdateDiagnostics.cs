using Microsoft.Win32;
using Platform.Core.Diagnostics;

namespace Platform.Windows;

/// <summary>Two layers: the policy that decides whether Windows Update can work at all, and the update
/// session itself (the only place that tells you which update failed and with what code).</summary>
public sealed class UpdateDiagnostics
{
    /// <summary>Reads the update history directly with the Windows Update Agent API. The COM session runs
    /// with a timeout so a hung Windows Update service cannot wedge the scan.</summary>
    public async Task<(IReadOnlyList<CheckResult> Checks, IReadOnlyList<UpdateHistoryItem> Failures)> RunAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.Now;
        var checks = new List<CheckResult>();

        foreach (var (service, display) in new[]
        {
            ("wuauserv", "Windows Update service"),
            ("BITS", "Background Intelligent Transfer Service"),
            ("CryptSvc", "Cryptographic Services"),
        })
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{service}");
            // A missing key or a non-integer Start value both give null, which reports not run
            // rather than pass. Start 4 means disabled; any other integer passes.
            var start = key?.GetValue("Start") as int?;
            checks.Add(start == 4
                ? CheckResult.FromFindings($"WU-{service}", Area.TroubleshootingPacks, display, new[]
                {
                    Finding.Create($"WU-{service}", Area.TroubleshootingPacks, Severity.High, Certainty.Confirmed,
                        $"{display} is disabled",
                        "Windows Update cannot work while this service is disabled. Something (a tweak tool or policy) turned it off.",
                        new Evidence(EvidenceKind.Registry, $@"HKLM\SYSTEM\CurrentControlSet\Services\{service}\Start", "4 (Disabled)", now),
                        "OPEN_WINDOWS_UPDATE"),
                })
                : start == null
                    ? CheckResult.NotRun($"WU-{service}", Area.TroubleshootingPacks, display, "Service configuration not readable.")
                    : CheckResult.Pass($"WU-{service}", Area.TroubleshootingPacks, display));
        }

        using (var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"))
        {
            // Only an integer value of exactly 1 counts; an absent key, other values or a
            // string-typed value pass.
            checks.Add(policy?.GetValue("NoAutoUpdate") is int no && no == 1
                ? CheckResult.FromFindings("WU-POLICY", Area.TroubleshootingPacks, "Update policy", new[]
                {
                    Finding.Create("WU-POLICY", Area.TroubleshootingPacks, Severity.Medium, Certainty.Confirmed,
                        "Automatic updates are turned off by policy",
                        "A group policy or registry tweak sets NoAutoUpdate. On a managed PC this may be intended by IT.",
                        new Evidence(EvidenceKind.Registry, @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU\NoAutoUpdate", "1", now)),
                })
                : CheckResult.Pass("WU-POLICY", Area.TroubleshootingPacks, "Update policy"));
        }

        // The update history is read with the Windows Update Agent COM session, the same data the Settings page shows.
        var failures = new List<UpdateHistoryItem>();
        // Reading history over WUA can take a few seconds. If it does not answer in time, the row
        // reports an honest "not run" instead of blocking the scan.
        var history = Task.Run(() =>
        {
            // Late binding through dynamic avoids a COM interop reference; if the ProgID is not
            // registered the task faults and the history row reports not run.
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session") ?? throw new InvalidOperationException("Windows Update Agent not registered."))!;
            var searcher = session.CreateUpdateSearcher();
            var total    = (int)searcher.GetTotalHistoryCount();
            // Only the first 100 history entries are queried, so a long history is capped and an
            // empty history yields no failures and a pass.
            var entries  = searcher.QueryHistory(0, Math.Min(total, 100));
            foreach (var entry in entries)
            {
                // Only result codes 4 and 5 count; in-progress, succeeded and partially succeeded
                // entries are ignored.
                var code = (int)entry.ResultCode; // 4 = failed, 5 = aborted
                if (code is 4 or 5)
                    lock (failures) failures.Add(new UpdateHistoryItem(
                        new DateTimeOffset(DateTime.SpecifyKind((DateTime)entry.Date, DateTimeKind.Utc)),
                        (string)entry.Title,
                        code == 4 ? "Failed" : "Aborted",
                        $"0x{(int)entry.HResult:X8}"));
            }
        }, ct);

        // A timeout does not stop the history task; it keeps running against the COM session and
        // may still add to failures. A faulted task also lands in the else branch, where its first
        // inner exception message becomes the not-run reason.
        if (await Task.WhenAny(history, Task.Delay(30_000, ct)) == history && history.Exception is null)
        {
            // Failures at exactly 30 days old are excluded. Three or more recent failures raise
            // severity to medium, and the evidence lists the first three in history order.
            var recent = failures.Where(f => f.At > now.AddDays(-30)).ToList();
            checks.Add(recent.Count == 0
                ? CheckResult.Pass("WU-HIST", Area.TroubleshootingPacks, "Recent update failures")
                : CheckResult.FromFindings("WU-HIST", Area.TroubleshootingPacks, "Recent update failures", new[]
                {
                    Finding.Create("WU-HIST", Area.TroubleshootingPacks, recent.Count >= 3 ? Severity.Medium : Severity.Low, Certainty.Confirmed,
                        $"{recent.Count} update installation(s) failed in 30 days",
                        "Look up the error code of the most recent failure (listed below). Common fixes are freeing disk space, restarting, and the DISM component store repair.",
                        new Evidence(EvidenceKind.EventLog, "Windows Update Agent history", string.Join("; ", recent.Take(3).Select(f => $"{f.At:yyyy-MM-dd} {f.HResult} {f.Title}")), now),
                        "OPEN_WINDOWS_UPDATE"),
                }));
        }
        else
        {
            checks.Add(CheckResult.NotRun("WU-HIST", Area.TroubleshootingPacks, "Recent update failures",
                history.Exception?.InnerException?.Message ?? "Update history did not respond within 30 seconds."));
        }

        // The returned failure list covers the whole history read (up to 100 entries), not only
        // the last 30 days, sorted newest first. After a timeout it may still be filling on the
        // worker thread, so it is copied under the same lock the worker adds under.
        lock (failures) return (checks, failures.OrderByDescending(f => f.At).ToList());
    }
}
