using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Platform.App.Services;

namespace Platform.App.ViewModels;

/// <summary>Base class for the page behind a navigation item.</summary>
public abstract class PageViewModel : ObservableObject
{
    /// <summary>Title shown at the top of the page.</summary>
    public abstract string Title { get; }

    /// <summary>Called when the page is navigated to. Base implementation does nothing.</summary>
    public virtual Task OnNavigatedToAsync() => Task.CompletedTask;

    /// <summary>Called when navigating away (e.g. to stop a background refresh).</summary>
    public virtual Task OnNavigatedFromAsync() => Task.CompletedTask;
}

/// <summary>One entry in the left-hand navigation list.</summary>
public sealed partial class NavItem(string title, string glyph, PageViewModel page, bool available) : ObservableObject
{
    /// <summary>Entry title.</summary>
    public string Title { get; } = title;

    /// <summary>Symbol code for the icon font.</summary>
    public string Glyph { get; } = glyph;

    /// <summary>Page shown when the entry is chosen.</summary>
    public PageViewModel Page { get; } = page;

    /// <summary>Whether the entry is clickable (false = a later milestone's placeholder).</summary>
    public bool Available { get; } = available;

    /// <summary>Count shown at the right.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BadgeName))]
    private string _badge;

    /// <summary>Label spoken after the number - "findings to check", "problems found", "plans".</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BadgeName))]
    private string _badgeNoun = "findings to check";

    /// <summary>What a reader hears: the number together with what it counts.</summary>
    public string BadgeName => Badge + " " + BadgeNoun;
}

/// <summary>Shell view model: the navigation list and the content area. <see cref="Current"/> is the
/// page behind the selected entry; an unavailable entry stays selected as an informational screen.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>All entries.</summary>
    public ObservableCollection<NavItem> Items { get; } = new();

    /// <summary>Shared state (admin flag, theme).</summary>
    public SharedState State { get; }

    /// <summary>Product name.</summary>
    public string ProductName => AppInfo.ProductName;

    /// <summary>Version.</summary>
    public string Version => AppInfo.Version;

    [ObservableProperty] private NavItem _selected;
    [ObservableProperty] private PageViewModel _current;

    /// <summary>Builds the navigation model from the feature view models.</summary>
    public MainViewModel(
        SharedState state,
        OverviewViewModel overview,
        DoctorViewModel doctor,
        SecurityPageViewModel threats,
        UninstallerViewModel uninstaller,
        SoftwareViewModel software,
        DiskViewModel disk,
        MonitorViewModel monitor,
        RepairViewModel repair,
        RegistryViewModel registry,
        PerformanceViewModel performance,
        PreparationViewModel preparation,
        HistoryViewModel history,
        SettingsViewModel settings)
    {
        State = state;
        Items.Add(new NavItem("Overview", "\uE80F", overview, available: true));
        Items.Add(new NavItem("System Doctor", "\uE95E", doctor, available: true));
        // The security page is added to the list only when the module was on at startup; switching
        // it later in Settings changes the list only after a restart.
        if (threats.Settings.Enabled)
            Items.Add(new NavItem(threats.Title, "\uEA18", threats, available: true));
        Items.Add(new NavItem("Uninstaller", "\uE74D", uninstaller, available: true));
        Items.Add(new NavItem("Software Manager", "\uE71D", software, available: true));
        Items.Add(new NavItem("Disk Intelligence", "\uEDA2", disk, available: true));
        Items.Add(new NavItem("Live Monitor", "\uE9D9", monitor, available: true));
        Items.Add(new NavItem("Windows Repair Centre", "\uE90F", repair, available: true));
        Items.Add(new NavItem("Registry & Configuration", "\uE8F1", registry, available: true));
        Items.Add(new NavItem("Performance Optimizer", "\uEC4A", performance, available: true));
        Items.Add(new NavItem("Preparation Studio", "\uE7B8", preparation, available: true));
        // This entry cannot be chosen, but it keeps its place in the list so the planned feature
        // stays visible.
        Items.Add(new NavItem("AI Assistant", "\uE8BD",
            new UnavailableViewModel("AI Troubleshooting Assistant", "Milestone 7",
                "Optional explanations of findings in plain language, separating confirmed facts, likely explanations, hypotheses and missing information.",
                ["Off by default. Works only on structured findings, proposes actions from a fixed list, and never runs commands.",
                 "Every feature in this app works without it."]),
            available: false));
        Items.Add(new NavItem("Reports & History", "\uE81C", history, available: true));
        Items.Add(new NavItem("Settings", "\uE713", settings, available: true));
    }

    /// <summary>Selects the available item with the given title, or the first item when none matches
    /// (no-op if something is already selected).</summary>
    public void Start(string page = null)
    {
        // A page name that is missing or matches nothing falls back to the first entry, and
        // nothing changes if an entry is already selected.
        Selected ??= Items.FirstOrDefault(i => i.Available && i.Title.Equals(page, StringComparison.OrdinalIgnoreCase)) ?? Items[0];
    }

    /// <summary>Selects an item by page type.</summary>
    public void NavigateTo<T>() where T : PageViewModel
    {
        // The first entry whose page is of the requested type is chosen; if no entry matches, for
        // example because the security page was left out, the call does nothing.
        var item = Items.FirstOrDefault(i => i.Page is T);
        if (item is not null)
            Selected = item;
    }

    /// <summary>Notifies the old and new pages and swaps the content area.</summary>
    async partial void OnSelectedChanged(NavItem oldValue, NavItem newValue)
    {
        // The page being left is told first, so a background refresh on it can stop before the
        // next page starts loading.
        if (oldValue is not null)
            await oldValue.Page.OnNavigatedFromAsync();

        // A cleared selection leaves the current page showing, because nothing has replaced it; an
        // entry that a later choice replaced while the old page was leaving is not shown.
        if (newValue is null || newValue != Selected)
            return;

        // The content area changes before the new page has loaded, so the page appears at once and
        // fills its own lists as their loads finish.
        Current = newValue.Page; // immediate swap; loads below update their own lists as they complete
        await newValue.Page.OnNavigatedToAsync();
    }
}

/// <summary>Read-only information page for a capability that has not been built yet. Kept as a
/// plain page rather than disappearing, so the full scope stays visible.</summary>
public sealed class UnavailableViewModel(string title, string milestone, string description, IReadOnlyList<string> notes) : PageViewModel
{
    /// <inheritdoc />
    public override string Title { get; } = title;

    /// <summary>Milestone that is expected to introduce the capability.</summary>
    public string Milestone { get; } = milestone;

    /// <summary>What the capability is for.</summary>
    public string Description { get; } = description;

    /// <summary>Short supporting facts (safety model, rollback needs, etc.).</summary>
    public IReadOnlyList<string> Notes { get; } = notes;
}
