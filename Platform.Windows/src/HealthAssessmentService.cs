using System.Runtime.CompilerServices;

namespace Platform.Windows;

using Platform.Core.Diagnostics;
using Platform.Core.Inventory;

/// <summary>Everything one health scan produces — the findings plus the inventory behind them.</summary>
public sealed record HealthScanResult(
    HealthAssessment Assessment, SystemProfile System, EventStats Events);

/// <summary>
/// Runs the Health Report's diagnostic pipeline end to end: read-only collection of system
/// inventory + event-log health, the diagnostic rule engine over that data, and the 0–100
/// score. Fans collection out in parallel; collectors report their failures as gaps, so a
/// single failed subsystem still yields a complete report.
/// </summary>
public sealed class HealthAssessmentService(
    SystemInventoryCollector inventory,
    EventLogCollector events,
    DeviceCollector devices,
    SecurityCollector security,
    UpdateCollector updates)
{
    /// <summary>
    /// Starts all five collectors together and waits for every one of them before the rules run.
    /// Collector failures come back as Fail values rather than exceptions, so one bad subsystem
    /// does not stop the scan. Cancellation still propagates from here.
    /// </summary>
    public async Task<HealthScanResult> AssessAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var started = DateTimeOffset.Now;
        progress?.Report("Reading system inventory, event logs, devices, security and update status…");

        var sysT = inventory.CollectAsync(ct);
        var evT = events.CollectAsync(ct);
        var devT = devices.CollectAsync(ct);
        var secT = security.CollectAsync(ct);
        var updT = updates.CollectAsync(ct);
        await Task.WhenAll(sysT, evT, devT, secT, updT);

        progress?.Report("Applying rules…");
        var findings = HealthRules.Evaluate(
            sysT.Result, evT.Result, devT.Result, secT.Result, updT.Result, DateTimeOffset.Now);
        // started is taken before collection begins, so the assessment covers the time spent
        // reading as well as evaluating.
        var assessment = HealthScoring.Assess(findings, started, DateTimeOffset.Now);

        // System and event data are read through Value, even though a collector may have returned
        // Fail.
        return new HealthScanResult(assessment, sysT.Result.Value, evT.Result.Value);
    }
}
