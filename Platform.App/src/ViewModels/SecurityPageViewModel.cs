/*
 * Hosts a shared ThreatCheckViewModel and passes itself as that module's host, exposing audit
 * logging, the last software inventory, the change-permission flags, the data folder and
 * navigation to other pages by action id. The expert flag is copied into the module at
 * construction and kept in step through a SharedState change handler. A finished check is stored
 * in SharedState and summarised as a badge on this page's navigation item, and a stored result is
 * shown again on navigation when the module has none.
 */
using Platform.App.Services;
using Platform.Data;
using Platform.Core.Diagnostics;
using Platform.Core.Software;
using Platform.Security;
using Platform.Security.Ui;

namespace Platform.App.ViewModels;

/// <summary>
/// Threat Check page, hosting the shared
/// <see cref="ThreatCheckViewModel"/> and answering its cross-area navigation requests.
/// </summary>
public sealed class SecurityPageViewModel : PageViewModel, ISecurityHost
{
    private readonly HistoryStore _history;
    private readonly SharedState _state;
    /// <summary>
    /// Resolved only on first use of Value, which happens in navigation and badge updates rather
    /// than at construction.
    /// </summary>
    private readonly Lazy<MainViewModel> _main;

    public ThreatCheckViewModel Module { get; }
    public SecuritySettings Settings { get; }
    public override string Title => "Threat Check";

    public SecurityPageViewModel(HistoryStore history, SharedState state, Lazy<MainViewModel> main, SecuritySettings settings)
    {
        _history = history;
        _state = state;
        _main = main;
        Settings = settings;
        Module = new ThreatCheckViewModel(this, settings) { IsExpert = state.IsExpert };
        // Filtering on the property name keeps other SharedState changes from touching the module.
        state.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SharedState.IsExpert)) Module.IsExpert = state.IsExpert; };
    }

    public override Task OnNavigatedToAsync()
    {
        // Restores only when the module has no result yet, so a result already on screen is never
        // replaced by the stored one.
        if (Module.LastResult is null && _state.LastThreat is { } previous)
            Module.Show(previous);
        return Task.CompletedTask;
    }

    public void Audit(string evt, object data) => _history.Audit("User", evt, data);

    public IReadOnlyList<InstalledApp>? InstalledPrograms => _state.LastSoftware?.Apps;

    public bool ChangesEnabled => ChangeFlags.ChangesEnabled;

    public string ChangesOffReason => ChangeFlags.OffReason;

    public string DataDirectory => AppInfo.DataDirectory;

    /// <summary>
    /// Ids are matched exactly and case-sensitively; unknown ids return false so the caller can
    /// tell the request was not handled.
    /// </summary>
    public bool OpenHostPage(string actionId)
    {
        switch (actionId)
        {
            case "OPEN_STARTUP":         _main.Value.NavigateTo<PerformanceViewModel>(); return true;
            case "OPEN_LIVE_MONITOR":    _main.Value.NavigateTo<MonitorViewModel>();     return true;
            case "OPEN_UNINSTALLER":     _main.Value.NavigateTo<UninstallerViewModel>(); return true;
            default: return false;
        }
    }

    public void CheckCompleted(ThreatScanResult result)
    {
        _state.LastThreat = result;
        // Found by reference; if this page is not among the items, the result is still stored but
        // no badge is set.
        var page = _main.Value.Items.FirstOrDefault(i => ReferenceEquals(i.Page, this));
        if (page is null) return;
        // Only findings above Info count, so a report with informational findings alone
        // clears the badge (null, not "0").
        int count = result.Report.Findings.Count(f => f.Severity >= Severity.Low);
        // Example: one Low finding gives "1" with the singular noun, and three give "3" with the
        // plural.
        page.BadgeNoun = count == 1 ? "threat finding to check" : "threat findings to check";
        page.Badge = count > 0 ? count.ToString() : null;
    }
}
