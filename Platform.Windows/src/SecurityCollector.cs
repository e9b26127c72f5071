using System.Management;

namespace Platform.Windows;

using Platform.Core.Inventory;

/// <summary>
/// Antivirus registration comes from Security Center (<c>root\SecurityCenter2</c>), with each
/// product's state decoded by <see cref="AvState"/>. The firewall profiles are read from the
/// modern CIM provider.
/// </summary>
public sealed class SecurityCollector
{
    public Task<Collected<SecurityStatus>> CollectAsync(CancellationToken ct)
    {
        return Task.Run<Collected<SecurityStatus>>(() =>
        {
            var avGaps = new List<string>();

            var av = new List<AntivirusProduct>();
            Wmi.Each(
                "root\\SecurityCenter2",
                "SELECT displayName, productState FROM AntiVirusProduct",
                o =>
                {
                    // The productState value is narrowed to 32 bits before AvState decodes it.
                    uint state = (uint)Wmi.U64(o, "productState");
                    av.Add(new AntivirusProduct(
                        Name: Wmi.Str(o, "displayName") ?? "Antivirus",
                        Enabled: AvState.Enabled(state),
                        UpToDate: AvState.UpToDate(state)));
                },
                avGaps);

            var firewallGaps = new List<string>();
            var firewall = new List<(string ProfileName, bool Enabled)>();
            // Firewall gaps are kept apart from antivirus gaps so each one sets its own
            // availability flag.
            Wmi.Each(
                "root\\StandardCimv2",
                "SELECT Name, Enabled FROM MSFT_NetFirewallProfile",
                o =>
                {
                    // Enabled is 1 when on; 2 means "not configured" (also leaves the profile open).
                    firewall.Add((Wmi.Str(o, "Name") ?? "?", Wmi.U64(o, "Enabled") == 1));
                },
                firewallGaps);

            // Security is always reported as Ok. The first flag is true only when the antivirus
            // query produced no gaps. Firewall data counts as available when there were no gaps or
            // when at least one profile was read.
            return Collected<SecurityStatus>.Ok(new SecurityStatus(
                avGaps.Count == 0,
                av,
                firewall,
                firewallGaps.Count == 0 || firewall.Count > 0));
        }, ct);
    }
}

/// <summary>The WSC_SECURITY_PROVIDER_ANTIVIRUS productState bit layout.</summary>
public static class AvState
{
    /// <summary>The second byte is 0x10 or 0x11 when the AV engine is running.</summary>
    public static bool Enabled(uint state) => ((state >> 8) & 0xFF) is 0x10 or 0x11;

    /// <summary>The low byte is 0 when signatures are up to date; non-zero means outdated.</summary>
    public static bool UpToDate(uint state) => (state & 0xFF) == 0;
}
