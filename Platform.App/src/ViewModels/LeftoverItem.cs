/*
 * Wraps a leftover candidate for display: the text columns read straight through to it, and only
 * the selection flag raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Platform.Core.Software.Uninstaller;

namespace Platform.App.ViewModels;

// MVVM: one row in the leftover table. Holds the candidate + the live checkbox state.
public sealed partial class LeftoverItem(LeftoverCandidate c) : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public LeftoverCandidate Candidate => c;
    public string Kind => c.KindLabel;
    public string Target => c.Target;
    public string Why => $"{c.Confidence} confidence · {c.Reason}";
    public string Detail => c.Detail;
    public string Route => c.RouteText;
    public bool IsVmPending => c.Route == RemovalRoute.HelperVmPending;
    /// <summary>
    /// True only for the Quarantine and ExportThenDelete routes; HelperVmPending and any other
    /// route give false.
    /// </summary>
    public bool CanSelect => c.Route is RemovalRoute.Quarantine or RemovalRoute.ExportThenDelete;
}
