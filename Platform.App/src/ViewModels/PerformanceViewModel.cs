/*
 * Shows startup entries, recent boot records, saved performance baselines and the active power
 * plan, loading them once on first navigation. The user can flip one startup item at a time, which
 * is written through StartupInventory and logged in HistoryStore with the prior state so it can be
 * reversed. A baseline is captured by sampling processes six times, two seconds apart. It combines
 * the averaged CPU with memory, the enabled-startup count, the first boot record's time and free
 * space on the system volume. Two chosen baselines are compared through BaselineComparison.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Core.Preparation;
using Platform.Data;
using Platform.Windows;

namespace Platform.App.ViewModels;

/// <summary>
/// Startup impact, boot times, before/after baselines and safe power guidance.
/// The app only measures; changes to Windows require an explicit action per item.
/// </summary>
public sealed partial class PerformanceViewModel : PageViewModel
{
    private readonly HistoryStore _history;
    private readonly SystemInventoryCollector _inventory;
    /// <summary>
    /// Built here rather than injected; the instance reads entries, while enabling or disabling
    /// goes through a static method.
    /// </summary>
    private readonly StartupInventory _startup = new(new SignatureVerifier());

    public PerformanceViewModel(HistoryStore history, SystemInventoryCollector inventory)
    {
        _history = history;
        _inventory = inventory;
        Startup = new ObservableCollection<StartupRow>();
        Boots = new ObservableCollection<BootRecord>();
        Baselines = new ObservableCollection<PerfBaseline>();
        Comparison = new ObservableCollection<BaselineDelta>();
    }

    public override string Title => "Performance Optimizer";

    /// <summary>Persist-worthy changes stay off until a PC test proves them safe.</summary>
    public bool ChangesEnabled => ChangeFlags.ChangesEnabled;
    public string ChangesOffReason => ChangeFlags.OffReason;

    public ObservableCollection<StartupRow> Startup { get; }
    public ObservableCollection<BootRecord> Boots { get; }
    public ObservableCollection<PerfBaseline> Baselines { get; }
    public ObservableCollection<BaselineDelta> Comparison { get; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ToggleCommand))]
    private StartupRow? _selected;
    [ObservableProperty] private PerfBaseline? _baselineA;
    [ObservableProperty] private PerfBaseline? _baselineB;
    [ObservableProperty] private string _startupStatus;
    [ObservableProperty] private string _bootStatus;
    [ObservableProperty] private string _baselineStatus = "A baseline records CPU, memory, processes, startup count, boot time and free space, so you can compare before and after a change.";
    [ObservableProperty] private string _powerPlan;
    [ObservableProperty] private string _label = "Before changes";
    private bool _loaded;

    public override async System.Threading.Tasks.Task OnNavigatedToAsync()
    {
        // Baselines is only ever appended to here, so running this again on a later navigation
        // would list every stored baseline twice.
        if (_loaded)
        {
            return;
        }
        _loaded = true;

        await RefreshStartupAsync();
        LoadBoots();
        foreach (var baseline in _history.ListBaselines())
        {
            Baselines.Add(baseline);
        }

        // Reading the plan runs on the thread pool; a null result is shown as an unreadable plan
        // rather than an error.
        var plan = await System.Threading.Tasks.Task.Run(PowerPlans.Active);
        PowerPlan = plan is null
            ? "Power plan could not be read."
            : $"Active power plan: {plan.Name}. Balanced is right for most PCs; High performance mostly raises power use and heat.";
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RefreshStartupAsync()
    {
        StartupStatus = "Reading startup programs…";
        // Cleared before the await so old rows disappear while the new read is in progress.
        Startup.Clear();
        var items = await _startup.ReadAsync(System.Threading.CancellationToken.None);
        foreach (var item in items)
        {
            Startup.Add(new StartupRow(item));
        }
        // For example, 12 entries of which 9 are enabled reads "12 startup entries, 9 enabled."
        StartupStatus = $"{items.Count} startup entries, {items.Count(i => i.Enabled)} enabled. Review them one by one; turning everything off is never recommended.";
    }

    private void LoadBoots()
    {
        var (boots, status) = BootPerformance.Read(20);
        Boots.Clear();
        foreach (var boot in boots)
        {
            Boots.Add(boot);
        }
        // A non-null status from the reader takes precedence over the record-count message.
        BootStatus = status ?? (boots.Count == 0
            ? "No boot records found."
            : $"Last {boots.Count} boots. Main path is until the desktop appears; post-boot is until start-up activity settles.");
    }

    /// <summary>
    /// Re-evaluated whenever Selected changes, through the NotifyCanExecuteChangedFor attribute on
    /// that field.
    /// </summary>
    private bool CanToggle() => Selected?.Item is { CanToggle: true } && ChangesEnabled;

    [RelayCommand(CanExecute = nameof(CanToggle))]
    private void Toggle()
    {
        // Non-null here because the command can only run when CanToggle found a selected item.
        var row = Selected!;
        var wantEnabled = !row.Enabled;
        try
        {
            // If this throws, nothing is recorded and the row keeps its old state. The returned
            // state blob may be null and is then logged as null instead of hex.
            var backup = StartupInventory.SetUserItemEnabled(row.Item, wantEnabled);
            _history.RecordOperation(
                kind: wantEnabled ? "EnableStartupItem" : "DisableStartupItem",
                target: row.Name,
                status: "Succeeded",
                outcome: "Resolved",
                exitCode: null,
                changeKind: "StartupState",
                before: new { row.Name, row.Location, row.Enabled, StateBlobHex = backup is null ? null : Convert.ToHexString(backup) },
                after: new { Enabled = wantEnabled },
                reversible: true,
                detail: new { OriginalCommand = row.Command });
            // Replaces the row's item with a copy that differs only in Enabled, so the list
            // reflects the new state without re-reading startup entries.
            row.Replace(row.Item with { Enabled = wantEnabled });
            StartupStatus = row.Name + " will " + (wantEnabled ? "" : "no longer ") + "start at sign-in. Reversible here or in Task Manager. Measure with a baseline after the next restart.";
        }
        catch (Exception ex)
        {
            StartupStatus = "Could not change it: " + ex.Message;
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task CaptureBaselineAsync()
    {
        BaselineStatus = "Capturing for 10 seconds…";
        using var sampler = new ProcessSampler();
        var cpu = new System.Collections.Generic.List<double>();
        MonitorSnapshot? top = null;
        // Six samples give five CPU readings to average, because the first one is skipped.
        for (var i = 0; i < 6; i++)
        {
            top = await System.Threading.Tasks.Task.Run(sampler.Sample);
            if (i > 0)
            {
                // first sample's CPU covers "since sampler start", not the interval
                cpu.Add(top.System.CpuPercent);
            }
            // The delay also follows the last sample, so a capture lasts about twelve seconds plus
            // sampling time.
            await System.Threading.Tasks.Task.Delay(2000);
        }

        // If collection yields no profile, or there is no system volume, free space is stored as
        // 0.
        var profile = (await _inventory.CollectAsync(System.Threading.CancellationToken.None)).Value;
        ulong systemFree = profile?.Volumes.FirstOrDefault(v => v.IsSystem)?.FreeBytes ?? 0;
        var baseline = new PerfBaseline(
            Guid.NewGuid().ToString("N"),
            Label,
            DateTimeOffset.Now,
            cpu.Average(),
            top!.System.MemTotal == 0 ? 0 : (1.0 - (double)top.System.MemAvailable / top.System.MemTotal) * 100.0,
            top.System.CommitTotal,
            top.System.ProcessCount,
            Startup.Count == 0 ? null : Startup.Count(r => r.Enabled),
            Boots.FirstOrDefault()?.BootSeconds,
            systemFree);
        _history.SaveBaseline(baseline);
        // Inserted at the top so the newest capture appears first without reloading from history.
        Baselines.Insert(0, baseline);
        BaselineStatus = $"Saved \"{baseline.Label}\". Capture another after a change, then compare.";
    }

    [RelayCommand]
    private void Compare()
    {
        // Both selections are required; otherwise the previous comparison stays on screen.
        if (BaselineA is null || BaselineB is null)
        {
            BaselineStatus = "Choose two baselines to compare.";
            return;
        }
        Comparison.Clear();
        foreach (var delta in BaselineComparison.Compare(BaselineA, BaselineB))
        {
            Comparison.Add(delta);
        }
        BaselineStatus = "Differences show what changed, not why: other programs, updates and time of day also move these numbers (correlation is not causation).";
    }

    [RelayCommand]
    private void OpenStartupSettings() => SafeLauncher.OpenUri("ms-settings:startupapps");
}

/// <summary>
/// Forwards to Baselines.Compare with the arguments in the same order, so A is treated as the
/// earlier side.
/// </summary>
internal static class BaselineComparison
{
    public static System.Collections.Generic.IReadOnlyList<BaselineDelta> Compare(PerfBaseline a, PerfBaseline b) =>
        Baselines.Compare(a, b);
}
