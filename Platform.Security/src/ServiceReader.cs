/*
 * Lists the Win32 services under HKLM's services key, in the 64-bit view, that start automatically
 * or on demand. Each is resolved to its program file, using the hosted ServiceDll for svchost
 * services. Existing files are signature-checked through a SignatureBudget capped at
 * MaxSignatureChecks, and any overflow is added to the caller's notes list. Failing to open or
 * enumerate the key returns a failure; a service whose values are absent or unusable is skipped.
 */
using Microsoft.Win32;
using Platform.Core.Inventory;
using Platform.Core.Monitoring;
using Platform.Windows;

namespace Platform.Security;

/// <summary>Reads the automatic and demand-start Win32 services from the local machine's services key.</summary>
public static class ServiceReader
{
    public const int MaxSignatureChecks = 300;
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>Reports what it could not read rather than an empty list: a service list that failed to open is not a clean one.</summary>
    public static Collected<IReadOnlyList<ServiceSubject>> Read(SignatureVerifier signatures, ThreatEnvironment env, List<string> notes, CancellationToken ct)
    {
        List<string> names;
        try
        {
            using var services = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = services.OpenSubKey(ServicesKey);
            if (sub is null)
            {
                return Collected<IReadOnlyList<ServiceSubject>>.Fail("The services key could not be opened.");
            }
            // The names are copied into a list before the key handles are disposed at the end of
            // the try block.
            names = [.. sub.GetSubKeyNames()];
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return Collected<IReadOnlyList<ServiceSubject>>.Fail("The services key could not be read: " + e.Message.Trim());
        }

        var budget = new SignatureBudget(signatures, env.WindowsDir, MaxSignatureChecks);
        List<ServiceSubject> found = [];
        foreach (var name in names)
        {
            ct.ThrowIfCancellationRequested();
            var sub = $@"{ServicesKey}\{name}";
            var type = Reg.Int(RegistryHive.LocalMachine, RegistryView.Registry64, sub, "Type");
            // Type must set an own- or shared-process bit (48) and no low-nibble bit. For example,
            // 16 passes, 1 fails because 1 & 48 is 0, and 0x110 passes because 0x110 & 48 is 16
            // and 0x110 & 15 is 0.
            if (type is not { } t || (t & 48) == 0 || (t & 15) != 0)
            {
                continue;
            }
            var start = Reg.Int(RegistryHive.LocalMachine, RegistryView.Registry64, sub, "Start");
            // Start 2 is automatic and 3 is demand start; every other start value, or a missing
            // one, is skipped.
            if (start is not (2 or 3))
            {
                continue;
            }
            var image = Reg.Str(RegistryHive.LocalMachine, RegistryView.Registry64, sub, "ImagePath");
            // svchost always looks the same from the outside; reporting it without the DLL it actually runs would be useless.
            var program = ProgramPath.Extract(image, env.WindowsDir);
            if (program is not null && Path.GetFileName(program).Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
            {
                var hosted = ProgramPath.Extract(
                    Reg.Str(RegistryHive.LocalMachine, RegistryView.Registry64, $@"{sub}\Parameters", "ServiceDll"), env.WindowsDir);
                // If ServiceDll is missing or yields no path, the svchost path itself is kept.
                program = hosted ?? program;
            }
            if (program is null)
            {
                continue;
            }

            var exists = File.Exists(program);
            // A missing file gets NotChecked and does not use up any of the budget's checks.
            var sig = exists ? budget.Check(program) : SignatureInfo.NotChecked;
            var display = Reg.Str(RegistryHive.LocalMachine, RegistryView.Registry64, sub, "DisplayName");
            if (display is { } d && d.StartsWith('@'))
            {
                display = null; // an unexpanded resource reference, useless without native string loading.
            }
            found.Add(new ServiceSubject(name, display, program, exists, start.Value, sig.State, sig.Signer, sig.Tampered, sig.IsMicrosoft));
        }

        // Skipped counts the files the budget refused once its MaxSignatureChecks limit was
        // reached, so the note reports how many went unchecked.
        if (budget.Skipped > 0)
        {
            notes.Add($"{budget.Skipped} service programs were not signature-checked (limit {MaxSignatureChecks} files per run).");
        }
        return Collected<IReadOnlyList<ServiceSubject>>.Ok(found);
    }
}
