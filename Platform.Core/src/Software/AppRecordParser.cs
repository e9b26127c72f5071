using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Platform.Core.Software;

/// <summary>
/// The parsing decisions behind reading Uninstall entries, factored out of the reader so they are testable without
/// a hive loaded. Classification and identity decisions are what a bug would hide behind, so they are the part worth
/// covering.
/// </summary>
public static partial class AppRecordParser
{
    /// <summary>
    /// Anchored, so only a key name that is exactly a braced GUID qualifies.
    /// </summary>
    [GeneratedRegex(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$")]
    private static partial Regex GuidPattern();

    /// <summary>
    /// Builds one record from a raw Uninstall entry's values, or null when the key is not an application at all.
    /// The key name itself is an identifier, not decoration: for an MSI entry it IS the ProductCode, so a key without
    /// a GUID is not treated as one merely because a registry flag claims it.
    /// </summary>
    public static InstalledApp? FromUninstallKey(string keyName, IReadOnlyDictionary<string, object?> values, AppSource source, bool includeSystemComponents = false)
    {
        object? Value(string name) => values.TryGetValue(name, out var v) ? v : null;
        string? Str(string name) => Clean(Value(name)?.ToString());
        // Accepts values stored as numbers or numeric strings; anything else reads as absent.
        long? Num(string name) => Value(name) is { } v && long.TryParse(v.ToString(), out var n) ? n : null;

        var displayName = Str("DisplayName");
        if (string.IsNullOrWhiteSpace(displayName))
            return null;

        // A sub-entry of another product, not a program of its own. Its parent is what the operator sees, so these are
        // not recorded as separate applications.
        if (Str("ParentKeyName") is not null)
            return null;

        // Not a program in its own right: a patch cannot be installed, uninstalled or backed up on its own, and on a
        // real machine these outnumber the applications.
        if (Str("ReleaseType") is { } releaseType
            && (releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase) || releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase)))
            return null;

        // Only a value of exactly 1 hides the entry.
        bool isSystemComponent = Num("SystemComponent") == 1;
        if (isSystemComponent && !includeSystemComponents)
            return null;

        // An entry counts as MSI-based when it has a GUID key name AND WindowsInstaller == 1.
        string? productCode = null;
        // Both conditions are required; either one alone leaves productCode null.
        if (GuidPattern().IsMatch(keyName) && Num("WindowsInstaller") == 1)
            productCode = keyName.ToUpperInvariant();

        // EstimatedSize is in KB; the record stores bytes.
        long? sizeBytes = Num("EstimatedSize") is > 0 and var kb ? kb * 1024 : null;

        // Unique across hives by construction: the same GUID can legitimately sit in both HKLM and HKU.
        string id = $"{source}:{keyName}";

        // InstallLocation is unquoted because the containment checks compare it as a plain path.
        return new InstalledApp(
            id,
            displayName,
            Str("Publisher"),
            Str("DisplayVersion"),
            ParseInstallDate(Str("InstallDate")),
            Str("InstallLocation")?.Trim('"'),
            sizeBytes,
            source,
            Str("UninstallString"),
            Str("QuietUninstallString"),
            productCode,
            isSystemComponent,
            DisplayIcon: Str("DisplayIcon"));
    }

    /// <summary>InstallDate is ambiguous in the wild: yyyyMMdd, yyyy-MM-dd, "2/9/2021". Try each explicitly.</summary>
    public static DateOnly? ParseInstallDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        string[] formats = ["yyyyMMdd", "yyyy-MM-dd", "M/d/yyyy", "d/M/yyyy"];
        // Tried in order, so "2/9/2021" reads as February 9, never September 2.
        return DateOnly.TryParseExact(s.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>Strips NULs and whitespace; an all-blank value is absent, not an empty string.</summary>
    private static string? Clean(string? s)
    {
        if (s is null) return null;
        // Registry string values can carry an embedded NUL; storing it would corrupt downstream output.
        var cleaned = s.Replace("\0", "").Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// One record per product. Admin-machine sources are stronger than per-user ones (admins install machine-wide;
    /// non-admins per-user). Display name alone is not an identity: it is not unique, and distinct products can
    /// share it.
    /// </summary>
    public static IReadOnlyList<InstalledApp> Merge(IEnumerable<InstalledApp> apps)
    {
        int Rank(InstalledApp a) => a.Source switch
        {
            AppSource.ArpMachine64 => 0,
            AppSource.ArpMachine32 => 1,
            AppSource.ArpUser => 2,
            AppSource.MsiHidden => 3,
            _ => 4,
        };

        var chosen = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
        // Ordering by rank first means TryAdd keeps the strongest source; OrderBy is stable, so
        // ties keep input order.
        foreach (var app in apps.OrderBy(Rank))
        {
            // Without a product code the identity is name, version and publisher; null parts
            // become empty, so two entries missing the same fields still merge.
            string key = app.MsiProductCode ?? $"{app.Name}|{app.Version}|{app.Publisher}";
            chosen.TryAdd(key, app);
        }
        // Merge keys ignore case, so "Foo" and "FOO" with the same version and publisher collapse
        // to one.
        return [.. chosen.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)];
    }
}
