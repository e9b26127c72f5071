using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform.Broker.Contracts;

/// <summary>
/// Publisher-keys-excluded rule for registry deletion. Keys inside a program's own
/// publisher/program folder can be deleted; a publisher key on its own, and any path
/// containing a protected segment, cannot.
/// </summary>
public static class BrokerRegistryRules
{
    /// <summary>
    /// Matched case-insensitively against every segment after HKLM\SOFTWARE (and an optional
    /// WOW6432Node), not only the publisher.
    /// </summary>
    public static readonly IReadOnlySet<string> ProtectedSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // OEM / PC-manufacturer registration and other shared keys.
        "Partner", "OEM", "Description", "Setup", "AppDataLow", "Chromium", "System",
        // Windows / Microsoft infrastructure.
        "Microsoft", "Classes", "Clients", "Policies", "WOW6432Node", "Windows",
        "RegisteredApplications", "ODBC",
        // Hardware and shared-software publishers.
        "Intel", "NVIDIA Corporation", "AMD", "Realtek",
        "Google", "Mozilla", "Apple Inc.", "Adobe", "Oracle", "JavaSoft", "Python", "Khronos",
        "DefaultUserEnvironment",
    };

    /// <summary>Null when the key may be removed; otherwise the reason to refuse.</summary>
    public static string? Check(string path)
    {
        // Allows 1 to 400 characters.
        if (path.Length is > 400 or 0) return "That is not a valid registry key path.";
        // Refusing ".." and "/" keeps each segment a plain key name.
        if (path.IndexOfAny(new[] { '*', '?', '"', '\r', '\n', '/', '%' }) >= 0 || path.Contains("..", StringComparison.Ordinal))
            return "That is not a valid registry key path.";

        var segments = path.Split('\\');
        // Refuses doubled, leading or trailing backslashes, which would produce empty segments.
        if (segments.Any(p => p.Length == 0)) return "That is not a valid registry key path.";

        var i = 0;
        if (!segments[i++].Equals("HKLM", StringComparison.OrdinalIgnoreCase))
            return "Only keys under HKLM\\SOFTWARE are removed by the helper.";
        if (i >= segments.Length || !segments[i++].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase))
            return "Only keys under HKLM\\SOFTWARE are removed by the helper.";
        // A WOW6432Node right after SOFTWARE is skipped, so 32-bit program keys follow the same
        // rule. Any later WOW6432Node is caught as a protected segment.
        if (i < segments.Length && segments[i].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)) i++;

        var rest = segments.Skip(i).ToArray();
        // HKLM\SOFTWARE\<publisher> alone is never deleted.
        if (rest.Length < 2) return "A publisher key on its own is never removed: give HKLM\\SOFTWARE\\<publisher>\\<program>.";
        // Allows at most 6 segments after SOFTWARE, counting publisher and program.
        if (rest.Length > 6) return "That key is nested too deeply to be a program's own key.";
        if (rest.Any(ProtectedSegments.Contains)) return "That key is protected (Windows, Microsoft, shared or security software).";
        return null;
    }
}
