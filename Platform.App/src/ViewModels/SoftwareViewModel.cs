/*
 * Builds an inventory of installed applications in stages and shows it as a filterable, searchable
 * list. A refresh starts the Start-menu read, shows desktop apps as soon as they arrive,
 * optionally adds Store apps, merges all three and shows the merged list. The merged result is
 * then published to SharedState and audited. Each display rebuilds the list and its view, keeps
 * the selection by Key, and recomputes per-source counts and an error summary. Filter edits only
 * refresh the view, while the two include toggles start a new scan unless one is running.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Data;
using Platform.Core.Software;
using Platform.Windows;

namespace Platform.App.ViewModels;

/// <summary>
/// The "what's on this PC" page. Every action (open folder, open the app) goes through
/// <see cref="SafeLauncher"/>. This area has no uninstall and no startup change.
/// </summary>
public sealed partial class SoftwareViewModel : PageViewModel
{
    private readonly ApplicationDiscoveryService _discovery;
    private readonly SharedState _state;
    private readonly HistoryStore _history;
    private readonly Lazy<MainViewModel> _main;
    /// <summary>
    /// Replaced, never edited, by each Show; an empty list means nothing has been shown yet, which
    /// drives the first-visit scan and the placeholder text.
    /// </summary>
    private List<InstalledApp> _all = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefreshCommand)), NotifyPropertyChangedFor(nameof(SearchPlaceholder))]
    private bool _isLoading;
    [ObservableProperty] private bool _includeSystemComponents;

    /// <summary>Hint shown while the grid is empty: the search filter can only apply once
    /// the scan has produced items, so typing early matches nothing.</summary>
    public string SearchPlaceholder => IsLoading && _all.Count == 0
        ? "Loading apps… search applies when the list is ready"
        : "Search apps by name or publisher";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private bool _includeStore = true;
    [ObservableProperty] private ICollectionView? _apps;
    /// <summary>
    /// Changing the selection re-evaluates the three selection-based commands and the launch
    /// reason.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenLocationCommand), nameof(OpenAppCommand), nameof(OpenInUninstallerCommand)), NotifyPropertyChangedFor(nameof(LaunchReason))]
    private InstalledApp? _selected;
    [ObservableProperty] private string _counts = "";
    [ObservableProperty] private string? _sourceErrors;

    public override string Title => "Software Manager";
    public SharedState State => _state;
    /// <summary>One-line reason for the selected app's open action; null = opens.</summary>
    public string? LaunchReason => Selected?.Launch.Reason;

    public SoftwareViewModel(ApplicationDiscoveryService discovery, SharedState state, HistoryStore history, Lazy<MainViewModel> main)
    {
        _discovery = discovery; _state = state; _history = history; _main = main;
    }

    public override async Task OnNavigatedToAsync()
    {
        // Scans on the first visit and again on any visit while the list is still empty, but never
        // while a scan is running.
        if (_all.Count == 0 && !IsLoading) await RefreshAsync();
    }

    private bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        Status = "Reading uninstall registrations, Windows Installer products and Store packages (read-only)…";
        try
        {
            // Started first and awaited only when merging, so it can proceed while desktop and
            // Store discovery are awaited.
            var shortcutsTask = _discovery.ReadStartMenuAsync(CancellationToken.None);
            // The desktop-only list has no Store or shortcut-only apps, so their selection is put
            // back from this key once the combined list is shown.
            var selectedKey = Selected?.Key;
            // Desktop results are shown right away so the grid fills before the slower sources
            // finish.
            var desktop = await _discovery.DiscoverDesktopAsync(IncludeSystemComponents, CancellationToken.None);
            Show(desktop);
            Status = IncludeStore
                ? $"{_all.Count} desktop applications found. Reading Store apps and Start-menu shortcuts…"
                : $"{_all.Count} desktop applications found. Reading Start-menu shortcuts…";
            var store = IncludeStore
                ? await _discovery.DiscoverStoreAsync(IncludeSystemComponents, CancellationToken.None)
                : Empty();
            var combined = ApplicationDiscoveryService.Combine(desktop, store, await shortcutsTask);
            Show(combined);
            // Example: a selected Store app is lost by the desktop-only Show and cannot be kept by
            // the next Show, so the key captured before the scan puts it back here.
            if (Selected is null && selectedKey is not null) Selected = _all.FirstOrDefault(a => a.Key == selectedKey);
            _state.LastSoftware = combined;
            Status = $"{_all.Count} applications found.";
            _history.Audit("User", "SoftwareInventoryRead", new { items = _all.Count, errors = combined.SourceErrors.Count });
        }
        catch (Exception ex) { Status = $"Could not read the software inventory: {ex.Message}"; }
        finally { IsLoading = false; }
    }

    private void Show(DiscoveryResult r)
    {
        var key = Selected?.Key;
        _all = r.Apps.ToList();
        // A new view is built for each new list; its filter reads Filter on every refresh, so
        // later edits need only Refresh.
        var view = CollectionViewSource.GetDefaultView(_all);
        view.Filter = o => o is InstalledApp a && Matches(a);
        Apps = view;
        if (key is not null) Selected = _all.FirstOrDefault(a => a.Key == key);
        // Groups appear in order of first occurrence, for example "120 all users (64-bit) · 15
        // Store/MSIX".
        Counts = string.Join(" · ", _all.GroupBy(a => SourceLabel(a.Source)).Select(g => $"{g.Count()} {g.Key}"));
        // Only the first three error texts are listed, while the count covers all of them.
        SourceErrors = r.SourceErrors.Count == 0 ? null
            : $"{r.SourceErrors.Count} entries could not be read: " + string.Join("; ", r.SourceErrors.Take(3));
        // The placeholder depends on the list count, which raises no change notification of its
        // own.
        OnPropertyChanged(nameof(SearchPlaceholder));
    }

    partial void OnFilterChanged(string value) => Apps?.Refresh();
    /// <summary>
    /// Toggling during a scan starts no second scan; the running scan reads IncludeStore only after
    /// desktop discovery, so an earlier toggle still takes effect.
    /// </summary>
    partial void OnIncludeSystemComponentsChanged(bool value) { if (CanRefresh()) _ = RefreshAsync(); }
    partial void OnIncludeStoreChanged(bool value) { if (CanRefresh()) _ = RefreshAsync(); }

    /// <summary>
    /// A blank filter matches everything; an app with no publisher can match on its name only.
    /// </summary>
    private bool Matches(InstalledApp a) =>
        string.IsNullOrWhiteSpace(Filter)
        || a.Name.Contains(Filter, StringComparison.CurrentCultureIgnoreCase)
        || (a.Publisher?.Contains(Filter, StringComparison.CurrentCultureIgnoreCase) ?? false);

    /// <summary>
    /// Sources with no label here fall back to the enum name.
    /// </summary>
    public static string SourceLabel(AppSource s) => s switch
    {
        AppSource.ArpMachine64 => "all users (64-bit)",
        AppSource.ArpMachine32 => "all users (32-bit)",
        AppSource.ArpUser      => "this user",
        AppSource.MsiHidden    => "hidden Windows Installer",
        AppSource.Store        => "Store/MSIX",
        _ => s.ToString()
    };

    private bool CanOpenLocation()
    {
        string? p = Selected?.InstallLocation;
        // Checks that the folder exists each time the command is re-evaluated, which happens when
        // the selection changes.
        return p is not null && p.Length > 0 && Directory.Exists(p);
    }

    [RelayCommand(CanExecute = nameof(CanOpenLocation))]
    private void OpenLocation()
    {
        // Errors go to a message box, not to Status, and are not audited.
        try { SafeLauncher.RevealInExplorer(Selected!.InstallLocation!); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Title); }
    }

    /// <summary>
    /// Any other launch kind leaves the command disabled, and LaunchReason gives the reason.
    /// </summary>
    private bool CanOpenApp() =>
        Selected?.Launch.Kind is LaunchKind.StoreApp or LaunchKind.Executable or LaunchKind.Shortcut;

    [RelayCommand(CanExecute = nameof(CanOpenApp))]
    private void OpenApp()
    {
        var app = Selected!;
        var launch = app.Launch;
        try
        {
            SafeLauncher.LaunchApp(launch);
            Status = $"Opened {app.Name}.";
            _history.Audit("User", "AppLaunched", new { app = app.Name, launch.Kind, launch.Target });
        }
        catch (Exception ex)
        {
            Status = $"Could not open {app.Name}: {ex.Message}";
            _history.Audit("User", "AppLaunchFailed", new { app = app.Name, launch.Kind, error = ex.Message });
        }
    }

    private bool CanOpenInUninstaller() => Selected is not null;

    /// <summary>
    /// Cross-area navigation: land on the Uninstaller page with that inventory row
    /// preselected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenInUninstaller))]
    private void OpenInUninstaller()
    {
        string key = Selected!.Key;
        _main.Value.NavigateTo<UninstallerViewModel>();
        // If no Uninstaller page is among the items, navigation still happens but nothing is
        // preselected.
        if (_main.Value.Items.FirstOrDefault(i => i.Page is UninstallerViewModel)?.Page is UninstallerViewModel u)
            u.SelectByKey(key);
    }

    [RelayCommand] private void OpenUninstaller() => _main.Value.NavigateTo<UninstallerViewModel>();

    /// <summary>
    /// Opens the Windows Settings apps page through its ms-settings URI.
    /// </summary>
    [RelayCommand] private void OpenAppsSettings() => SafeLauncher.OpenUri("ms-settings:appsfeatures");

    private static DiscoveryResult Empty() => new(Array.Empty<InstalledApp>(), Array.Empty<string>());
}
