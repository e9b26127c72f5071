/*
 * Declares immutable records for browser policy overrides, proxy settings, firewall profiles, UAC,
 * SmartScreen and Defender exclusion state, plus a static class of fixed identifiers and
 * user-facing text for the security module. The static constructor resolves the version once,
 * before any member of the class is first used.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Platform.Security;

public sealed record PolicyOverride(string Browser, string Setting, string Value);

public sealed record NetworkHijackSettings(
    bool ProxyEnabled,
    string? ProxyServer,
    string? AutoConfigUrl,
    IReadOnlyList<ForcedExtension> ForcedExtensions,
    IReadOnlyList<PolicyOverride> Overrides,
    bool DomainJoined);

public sealed record FirewallProfileState(string Profile, bool Enabled);

public sealed record DefenderExclusions(
    IReadOnlyList<string> Paths,
    IReadOnlyList<string> Extensions,
    IReadOnlyList<string> Processes);

/// <summary>
/// Nullable members let a setting be absent instead of being forced to a default value.
/// </summary>
public sealed record WindowsProtections(
    IReadOnlyList<FirewallProfileState> Firewall,
    bool? UacEnabled,
    int? UacConsentPrompt,
    bool? SmartScreenEnabled,
    int? PuaProtection,
    int? ControlledFolderAccess,
    DefenderExclusions? Exclusions,
    string ExclusionsNote);

public static class SecurityModule
{
    public const string Id = "telvanor.security";
    public const string DisplayName = "Threat Check";
    public const string LicenseFeature = "security";
    public const string PoweredBy =
        "Telvanor Security is powered by Microsoft Defender: Defender's engine "
        + "scans and removes threats; Telvanor adds anti-malware checks and "
        + "explains what it finds. It has no virus signatures of its own.";
    public const string ScanAction =
        "Microsoft Defender will scan and deal with any threat it finds in "
        + "its usual way (usually quarantine, which you can undo in Windows "
        + "Security, Protection history).";
    public static string Version { get; }

    static SecurityModule()
    {
        // Takes the informational version and drops any build metadata after '+', so "1.2.3+abc"
        // becomes "1.2.3". A missing attribute yields null.
        var assemblyVersion = typeof(SecurityModule).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0];
        // Falls back to the assembly version number, then to "0.0.0" if neither is present.
        Version = assemblyVersion ?? typeof(SecurityModule).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
}
