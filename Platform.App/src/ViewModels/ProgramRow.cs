/*
 * Presents one installed application as a row in the Programs list, combining its InstalledApp
 * record with replaceable ProgramFacts into display text, tooltips and flags. Replacing Facts
 * raises change notifications for every listed property derived from it, so bound columns refresh
 * without rebuilding the row. The icon is fetched lazily on first read and cached. Choice pairs a
 * combo-box value with its visible label.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Platform.App.Services;
using Platform.Core.Diagnostics;
using Platform.Core.Software;
using Platform.Core.Software.Uninstaller;

namespace Platform.App.ViewModels;

/// <summary>One application in the Programs page's list.</summary>
public sealed partial class ProgramRow : ObservableObject
{
    public ProgramRow(InstalledApp app, ProgramFacts facts)
    {
        App = app;
        // Assigns the backing field directly, so no change notification is raised while the row is
        // being built.
        _facts = facts;
    }

    /// <summary>What Programs & Features knew about it.</summary>
    public InstalledApp App { get; private set; }

    /// <summary>Its own icon, looked up once.</summary>
    public BitmapSource? Icon
    {
        get
        {
            if (!_iconTried)
            {
                // Marked as tried before the lookup, so a null result is cached too and the lookup
                // never runs twice.
                _iconTried = true;
                _icon = AppIconService.For(App);
            }
            return _icon;
        }
    }

    /// <summary>Whether there is an icon to draw.</summary>
    public bool HasIcon => Icon is not null;

    private BitmapSource? _icon;
    private bool _iconTried;

    /// <summary>
    /// Assigning Facts notifies each listed property that reads Facts; the name, publisher, version
    /// and scope come from App alone and are not listed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Flags), nameof(SizeText), nameof(LastUsedText),
        nameof(IsBroken), nameof(BrokenReason), nameof(SizeHint), nameof(LastUsedHint), nameof(TypeLabel))]
    private ProgramFacts _facts;

    /// <summary>The facts' warnings as one line, for the 'Flags' column.</summary>
    public string? Flags
    {
        get
        {
            // The size test is strictly greater than 1,000,000,000 bytes, and an unknown size
            // never counts. Broken and 2,000,000,000 bytes gives "⚠ broken uninstaller  large".
            // Broken alone leaves trailing spaces, which Trim removes. Neither case gives an empty
            // string, which becomes null.
            var text = (IsBroken ? "⚠ broken uninstaller  " : "")
                + (Facts.SizeBytes is > 1_000_000_000 ? "large" : "");
            return text.Length == 0 ? null : text.Trim();
        }
    }

    public string Name => App.Name;
    public string? Publisher => App.Publisher;
    public string? Version => App.Version;
    public DateOnly? InstallDate => App.InstallDate;

    /// <summary>
    /// The asterisk marks folder-measured sizes and matches the footnote in SizeHint.
    /// </summary>
    public string SizeText => Facts.SizeBytes is { } bytes
        ? Format.Bytes(bytes) + (Facts.SizeSource == SizeSource.FolderMeasured ? " *" : "")
        : "unknown";

    public string SizeHint =>
        Facts.SizeSource switch
        {
            SizeSource.Installer => "Size recorded by the installer (EstimatedSize).",
            SizeSource.FolderMeasured => "* Measured from the install folder on this PC.",
            _ => "Not recorded by the installer. Use 'Measure size' to count the install folder.",
        };

    public string LastUsedText => ProgramQuery.Describe(Facts.LastUsed, DateTimeOffset.Now);

    public string LastUsedHint =>
        Facts.LastUsedSource == LastUsedSource.UserAssist
            ? "From Windows' own record of programs you started (UserAssist, this user only)."
            : "Windows keeps no readable record of when this was last used (Prefetch needs administrator rights). Not guessed.";

    public bool IsBroken => Facts.BrokenReason is not null;
    public string? BrokenReason => Facts.BrokenReason;

    /// <summary>How it would be taken off, and whether that's wise.</summary>
    public string TypeLabel
    {
        get
        {
            // Store apps return before the broken marker is added, whatever their uninstall kind.
            if (App.Source == AppSource.Store)
                return "Store";
            var label = App.Uninstall.Kind switch
            {
                UninstallKind.Msi => "MSI",
                UninstallKind.Executable => "EXE",
                UninstallKind.None when App.Source == AppSource.MsiHidden => "MSI (hidden)",
                UninstallKind.None => "none",
                _ => "?",
            };
            return label + (IsBroken ? " ⚠" : "");
        }
    }

    /// <summary>Which user's it is.</summary>
    public string Scope => UninstallerViewModel.ScopeLabel(App.Source);

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isMeasuring;
}

/// <summary>One choice in a combo box, with what the user sees in it.</summary>
public sealed record Choice<T>(T Value, string Label);
