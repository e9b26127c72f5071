/*
 * Reads browser policy keys from both the machine and current-user hives, then the current user's
 * proxy settings and whether the TCP/IP Domain value is set. Chrome and Edge each contribute
 * forced extensions plus search-URL and homepage overrides; Firefox contributes forced extensions
 * only. Everything lands in one NetworkHijackSettings, and the result is always returned as Ok, so
 * a missing key simply contributes nothing.
 */
using Microsoft.Win32;
using Platform.Core.Inventory;

namespace Platform.Security;

/// <summary>Reads the machine proxy and the browser policy keys that can install an extension or redirect a search engine.</summary>
public static class NetworkHijackReader
{
    private const string Inet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>
    /// The machine proxy and the browser policy keys that can install an extension or redirect a search
    /// engine. This only reports what is configured.
    /// </summary>
    public static Collected<NetworkHijackSettings> Read()
    {
        List<ForcedExtension> forced = [];
        List<PolicyOverride> overrides = [];
        foreach (var root in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var (browser, policyKey) in new[] { ("Chrome", @"Software\Policies\Google\Chrome"), ("Edge", @"Software\Policies\Microsoft\Edge") })
            {
                // Policy keys are read only through the 64-bit registry view, for both hives.
                var view = RegistryView.Registry64;
                foreach (var (_, value) in Reg.StringValues(root, view, $@"{policyKey}\ExtensionInstallForcelist"))
                {
                    // A forcelist entry splits at its first semicolon into an id and an update
                    // source: "abc;u" gives id "abc" and source "u", while "abc" alone gives a
                    // null source.
                    var split = value.IndexOf(';');
                    forced.Add(split < 0
                        ? new ForcedExtension(browser, value.Trim(), null)
                        : new ForcedExtension(browser, value[..split].Trim(), value[(split + 1)..].Trim()));
                }
                foreach (var name in new[] { "DefaultSearchProviderSearchURL", "HomepageLocation" })
                {
                    var changed = Reg.Str(root, view, policyKey, name);
                    if (changed is { Length: > 0 })
                    {
                        overrides.Add(new PolicyOverride(browser, name, changed));
                    }
                }
            }
            foreach (var (_, value) in Reg.StringValues(root, RegistryView.Registry64, @"Software\Policies\Mozilla\Firefox\Extensions\Install"))
            {
                // A Firefox install entry has no separate id, so the trimmed value fills both the
                // id and the source.
                forced.Add(new ForcedExtension("Firefox", value.Trim(), value.Trim()));
            }
        }

        // A whitespace-only Domain counts as unset, so the final flag is false for it.
        var domain = Reg.Str(RegistryHive.LocalMachine, RegistryView.Registry64, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "Domain");
        return Collected<NetworkHijackSettings>.Ok(new NetworkHijackSettings(
            Reg.Int(RegistryHive.CurrentUser, RegistryView.Default, Inet, "ProxyEnable") == 1,
            Reg.Str(RegistryHive.CurrentUser, RegistryView.Default, Inet, "ProxyServer"),
            Reg.Str(RegistryHive.CurrentUser, RegistryView.Default, Inet, "AutoConfigURL"),
            forced, overrides, !string.IsNullOrWhiteSpace(domain)));
    }
}
