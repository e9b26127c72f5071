/*
 * Immutable Security Center results: availability, antivirus products, per-profile firewall flags
 * and a nullable firewall-readable flag.
 */
namespace Platform.Core.Inventory;

/// <summary>Read-only Security Center facts.</summary>
public sealed record SecurityStatus(
    bool SecurityCenterAvailable,
    IReadOnlyList<AntivirusProduct> Antivirus,
    IReadOnlyList<(string Profile, bool Enabled)> FirewallProfiles,
    bool? FirewallReadable);

/// <summary>
/// One antivirus product with its enabled and up-to-date flags.
/// </summary>
public sealed record AntivirusProduct(string Name, bool Enabled, bool UpToDate);
