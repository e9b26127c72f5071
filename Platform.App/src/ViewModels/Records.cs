namespace Platform.App.ViewModels;

/// <summary>One volume row on the dashboard.</summary>
public sealed record VolumeBar(string Name, string Detail, double UsedFraction, bool Warn);

/// <summary>One attention item on the dashboard.</summary>
public sealed record DashboardAlert(
    string Level,
    string Title,
    string Detail,
    string ActionLabel,
    CommunityToolkit.Mvvm.Input.IRelayCommand Open);
