using System.Collections.ObjectModel;
using Microsoft.Win32;
using Platform.Core.Inventory;
using Platform.Windows;

namespace Platform.Security;

/// <summary>Reads UAC, SmartScreen, the firewall profiles, and Defender's own protection settings and exclusions.</summary>
public static class ProtectionsReader
{
    public const string NeedsAdmin = @"Defender's exclusions list is only shown to an administrator, so it was not read.";

    /// <summary>
    /// UAC, SmartScreen, the firewall profiles, and Defender's own protection setting and exclusions. The
    /// exclusions list is only shown to an administrator, and an empty one may mean the user is not allowed
    /// to see it rather than that none exist, so the caveat is reported instead of a bare empty list.
    /// </summary>
    public static Collected<WindowsProtections> Read(Platform.Core.Inventory.SecurityStatus? security)
    {
        IReadOnlyList<FirewallProfileState>? firewall = null;
        // Firewall profiles are copied only when the caller says the firewall was readable; a null
        // security status also leaves them unknown.
        if (security?.FirewallReadable == true)
        {
            // Left null rather than invented as "disabled" when the firewall service could not answer:
            // this is the same HasValue-or-unknown rule every other field here already follows.
            List<FirewallProfileState> profiles = [];
            profiles.AddRange(security.FirewallProfiles
                .Select(f => new FirewallProfileState(f.Profile, f.Enabled)));
            firewall = new ReadOnlyCollection<FirewallProfileState>(profiles);
        }

        var uac = Reg.Int(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");

        bool? smartScreenOn;
        var smartScreenPolicy = Reg.Int(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen");
        // A policy value of 0 forces SmartScreen off and wins over the Explorer setting. Any other
        // policy value, or none, falls through to Explorer.
        if (smartScreenPolicy is 0)
        {
            smartScreenOn = false;
        }
        else
        {
            var smartScreen = Reg.Str(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled");
            // An empty or missing Explorer value means unknown (null), not on; any value other
            // than "Off" counts as on.
            smartScreenOn = smartScreen is { Length: > 0 } ? !smartScreen.Equals("Off", StringComparison.OrdinalIgnoreCase) : null;
        }

        int? pua = null, cfa = null;
        DefenderExclusions? exclusions = null;
        string? exclusionsNote = null;
        var diag = new List<string>();
        // "N/A" must not be matched as a path/extension/process that exists.
        List<string> paths = [];
        List<string> extensions = [];
        List<string> processes = [];
        var needsAdmin = false;
        // Counts the rows returned, so "no preferences object at all" can be told apart from "an
        // object with empty lists".
        var rows = 0;
        Wmi.Each(@"root\Microsoft\Windows\Defender",
            "SELECT PUAProtection, EnableControlledFolderAccess, ExclusionPath, ExclusionExtension, ExclusionProcess FROM MSFT_MpPreference",
            o =>
            {
                rows++;
                var puaValue = DefenderReader.Prop(o, "PUAProtection");
                if (puaValue is not null) { pua = Convert.ToInt32(puaValue); }
                var cfaValue = DefenderReader.Prop(o, "EnableControlledFolderAccess");
                if (cfaValue is not null) { cfa = Convert.ToInt32(cfaValue); }
                foreach (var (prop, into) in new[] { ("ExclusionPath", paths), ("ExclusionExtension", extensions), ("ExclusionProcess", processes) })
                {
                    if (DefenderReader.Prop(o, prop) is string[] list)
                    {
                        foreach (var entry in list)
                        {
                            // Defender fills the list with an "N/A" entry for a user who is not
                            // allowed to see it; that entry sets the admin caveat instead of being
                            // kept as an exclusion.
                            if (entry.StartsWith("N/A", StringComparison.OrdinalIgnoreCase))
                            {
                                needsAdmin = true;
                            }
                            else if (entry.Length > 0)
                            {
                                into.Add(entry);
                            }
                        }
                    }
                }
            }, diag);
        // With no rows, the first diagnostic is shown if there is one; otherwise the message
        // suggests that Defender is absent.
        if (rows == 0)
        {
            exclusionsNote = diag.Count > 0 ? $@"Defender's preferences could not be read: {diag[0]}" : "Defender's preferences were not reported (Defender may be removed or replaced).";
        }
        else if (needsAdmin)
        {
            // A single "N/A" in any of the three lists withholds every list, so a partial list is
            // never presented as complete.
            exclusionsNote = NeedsAdmin;
        }
        else
        {
            exclusions = new DefenderExclusions(paths, extensions, processes);
        }

        return Collected<WindowsProtections>.Ok(new WindowsProtections(
            firewall,
            uac is null ? null : uac != 0,
            Reg.Int(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin"),
            smartScreenOn, pua, cfa, exclusions, exclusionsNote));
    }
}
