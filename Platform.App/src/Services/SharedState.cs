using CommunityToolkit.Mvvm.ComponentModel;
using Platform.Core;
using Platform.Security;
using Platform.Windows;

namespace Platform.App.Services;

// Plain DI service holding the latest scan results shared between pages; WPF binds to it directly.
public sealed partial class SharedState : ObservableObject
{
    /// <summary>
    /// Each field becomes an observable property that raises change notifications, so bound pages
    /// update when a scan result is replaced.
    /// </summary>
    [ObservableProperty] private bool _isExpert;
    [ObservableProperty] private HealthScanResult? _lastHealth;
    // Provenance of LastHealth: the scan id it was read from.
    [ObservableProperty] private string? _lastHealthScanId;
    [ObservableProperty] private DiscoveryResult? _lastSoftware;
    [ObservableProperty] private ThreatScanResult? _lastThreat;
}
