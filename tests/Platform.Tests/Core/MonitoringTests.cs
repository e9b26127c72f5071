/*
 * ProtectionRules decides whether End task may stop a process. The platform's own process is
 * refused as Self, and a Microsoft-signed process under the Windows folder given to the
 * constructor is refused as WindowsCore. An unsigned program elsewhere gets the shared Allowed
 * instance, as Assert.Same confirms. Process builds an identity with pid 100 that is unsigned
 * unless a signer is given.
 */
using Platform.Core.Monitoring;

namespace Platform.Tests.Core;

public class MonitoringTests
{
    static ProcessIdentity Process(string name, string path, bool own = false, string? signer = null) =>
        new(100, name, path, new SignatureInfo(signer is null ? SignatureState.Unsigned : SignatureState.Valid, signer, false), 1, own, false);

    [Fact]
    public void End_task_refuses_the_app_itself_and_windows_core_processes_and_allows_the_rest()
    {
        var rules = new ProtectionRules(@"C:\Windows");
        Assert.Equal(new ProtectionDecision(false, ProtectionCategory.Self, "This is the platform itself."),
            rules.Evaluate(Process("app", @"C:\Users\Ann\Downloads\app.exe", own: true)));
        Assert.Equal(new ProtectionDecision(false, ProtectionCategory.WindowsCore, "Windows system process. Ending it can crash Windows or sign you out."),
            rules.Evaluate(Process("lsass", @"C:\Windows\System32\lsass.exe", signer: "Microsoft Windows")));
        Assert.Same(ProtectionDecision.Allowed, rules.Evaluate(Process("notepad++", @"C:\Program Files\Notepad++\notepad++.exe")));
    }
}
