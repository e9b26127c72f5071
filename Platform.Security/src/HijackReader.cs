using Microsoft.Win32;
using Platform.Core.Inventory;

namespace Platform.Security;

/// <summary>Reads the Winlogon shell and userinit values, the debugger registrations and AppInit_DLLs.</summary>
public static class HijackReader
{
    private const string Nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// Hijacking Winlogon's shell or userinit, an IFEO Debugger (persistence and execution hijacking), a
    /// SilentProcessExit MonitorProcess, or AppInit_DLLs.
    /// </summary>
    public static Collected<HijackPoints> Read(CancellationToken ct)
    {
        List<IfeoEntry> ifeo = [], silent = [];
        // Both registry views are read, so a hijack point registered only under the 32-bit
        // redirected key is also found.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (var exe in Reg.SubKeys(RegistryHive.LocalMachine, view, $@"{Nt}\Image File Execution Options"))
            {
                ct.ThrowIfCancellationRequested();
                var debugger = Reg.Str(RegistryHive.LocalMachine, view, $@"{Nt}\Image File Execution Options\{exe}", "Debugger");
                // An empty Debugger value is ignored; only a non-empty one redirects the launch.
                if (debugger is { Length: > 0 })
                {
                    ifeo.Add(new IfeoEntry(exe, debugger));
                }
            }
            foreach (var exe in Reg.SubKeys(RegistryHive.LocalMachine, view, $@"{Nt}\SilentProcessExit"))
            {
                var monitor = Reg.Str(RegistryHive.LocalMachine, view, $@"{Nt}\SilentProcessExit\{exe}", "MonitorProcess");
                if (monitor is { Length: > 0 })
                {
                    silent.Add(new IfeoEntry(exe, monitor));
                }
            }
        }

        // AppInit_DLLs loads into every process that maps user32; LoadAppInit_DLLs is a separate gate that still
        // removes it entirely when cleared, independent of AppInit's own presence.
        List<string> appInitParts = [];
        var appInitEnabled = false;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            var appInitDlls = Reg.Str(RegistryHive.LocalMachine, view, $@"{Nt}\Windows", "AppInit_DLLs");
            if (appInitDlls is { Length: > 0 })
            {
                appInitParts.Add(appInitDlls);
            }
            if (Reg.Int(RegistryHive.LocalMachine, view, $@"{Nt}\Windows", "LoadAppInit_DLLs") == 1)
            {
                // Enabled if either view sets LoadAppInit_DLLs to 1; a missing value counts as not
                // enabled.
                appInitEnabled = true;
            }
        }
        // Values from both views are joined with a space, so identical entries in the two views
        // appear twice.
        string? appInit = appInitParts.Count > 0 ? string.Join(" ", appInitParts) : null;

        // Shell and Userinit are read from both the machine and the current-user Winlogon keys,
        // since a per-user value is reported apart from the machine one.
        return Collected<HijackPoints>.Ok(new(
            Reg.Str(RegistryHive.LocalMachine, RegistryView.Registry64, $@"{Nt}\Winlogon", "Shell"),
            Reg.Str(RegistryHive.CurrentUser, RegistryView.Default, $@"{Nt}\Winlogon", "Shell"),
            Reg.Str(RegistryHive.LocalMachine, RegistryView.Registry64, $@"{Nt}\Winlogon", "Userinit"),
            Reg.Str(RegistryHive.CurrentUser, RegistryView.Default, $@"{Nt}\Winlogon", "Userinit"), ifeo, appInitEnabled, appInit, silent));
    }
}
