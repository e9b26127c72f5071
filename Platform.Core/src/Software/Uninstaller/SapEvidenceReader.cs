/*
 * Turns one JSON probe report into a single SapEvidence record. Parse reads the document once and
 * looks up nested sections with Get. It converts every field through small accessors that return a
 * default (null, empty string, false, zero or an empty list) when a property is missing, null or
 * of another kind, instead of throwing. Each accepts a section that is an array, a lone object or
 * absent, and Arr keeps only its string members. Text that is not valid JSON still throws from
 * JsonDocument.Parse.
 */
namespace Platform.Core.Software.Uninstaller;

public sealed record SapFinding(string Check, string Rule, SapSeverity Severity, string Area, string Message, string Advice);

/// <summary>
/// Parses the SapProbe JSON into the typed evidence the analyzer consumes.
/// Every field is reached through an optional accessor that tolerates absence
/// AND null AND wrong types, and every enumeration is total.
/// </summary>
public static class SapEvidenceReader
{
    public static SapEvidence Parse(string json)
    {
        // TrimStart strips any leading byte order mark characters, which the JSON parser would
        // reject. The using disposes the document when Parse returns, so every value is copied out
        // into strings, numbers and lists before then.
        using var doc = System.Text.Json.JsonDocument.Parse(json.TrimStart('\uFEFF'));
        var root = doc.RootElement;
        // A missing or non-object section comes back as a default JsonElement. Every accessor maps
        // that to its default, so the later lookups need no null checks.
        var registry = Get(root, "SqlRegistry");
        var acl = Get(root, "InstallerAcl");
        var setup = Get(root, "LastSqlSetup");
        var drv = Get(root, "Drivers");
        var pr = Get(root, "PendingReboot");

        // Name falls back to an empty string so each record has a non-null name, while the other
        // string fields stay null when absent. A numeric Version such as 15 arrives as "15"
        // through Str.
        var msi = Each(Get(root, "MsiProducts")).Select(m => new SapMsi(
            Str(m, "Name") ?? "", Str(m, "Version"), Str(m, "Installed"), Str(m, "ProductCode"),
            Bool(m, "HiddenInControlPanel"), Bool(m, "CachedMsiPresent"), Bool(m, "InstallLocationMissing"))).ToList();
        var arp = Each(Get(root, "UninstallEntries")).Select(a => new SapArp(
            Str(a, "Name") ?? "", Str(a, "Key") ?? "", Bool(a, "Hidden"), Bool(a, "WindowsInstaller"), Bool(a, "UninstallerMissing"))).ToList();
        var services = Each(Get(root, "Services")).Select(s => new SapService(
            Str(s, "Name") ?? "", Str(s, "Display"), Str(s, "State"), Str(s, "StartMode"), Str(s, "Account"), Bool(s, "BinaryMissing"), Str(s, "Path"))).ToList();
        var folders = Each(Get(root, "Folders")).Select(f => new SapFolder(
            Str(f, "Path") ?? "", Int(f, "Files"), Dbl(f, "SizeMB"), Str(f, "SubFolders"))).ToList();

        var portList = Each(Get(root, "Ports")).Select(p => new SapPort(Int(p, "Port"), Int(p, "PID"), Str(p, "Process"), Str(p, "Service"))).ToList();
        // Features is read from inside the LastSqlSetup section, and keys containing spaces must
        // match the JSON exactly.
        var setupFeatures = Each(Get(setup, "Features")).Select(f => new SapSetupFeature(
            Str(f, "Feature") is { } fn ? fn : "", Str(f, "Status"), Str(f, "Reason for failure"), Str(f, "Component error code"))).ToList();

        // AclScanned is true only when InstallerAcl is an object, which tells an absent scan apart
        // from zero counts. SetupOrphanSignature and OdbcGhosts are set to fixed values here
        // rather than read from the JSON.
        return new SapEvidence(
            Computer: Str(root, "Computer") is { } c ? c : "",
            Elevated: Bool(root, "Elevated"),
            Msi: msi,
            Arp: arp,
            Services: services,
            Folders: folders,
            RefCountKeys: Arr(Get(registry, "RefCountKeys")),
            InstanceNamesSql: Arr(Get(registry, "InstanceNamesSQL")),
            InstanceNamesOlap: Arr(Get(registry, "InstanceNamesOLAP")),
            UpgradeIncomplete: Bool(registry, "UpgradeIncompleteState"),
            AclScanned: acl.ValueKind == System.Text.Json.JsonValueKind.Object,
            AclComponentKeys: Int(acl, "ComponentKeys"),
            AclUnreadableTop: Int(acl, "UnreadableTopLevel"),
            AclUnreadableSub: Int(acl, "UnreadableSubKeys"),
            Ports: portList,
            ExcludedPortRanges: Arr(Get(root, "ExcludedPortRanges")),
            UserDbFiles: Each(Get(root, "UserDatabaseFilesOnDisk")).Select(f => new SapDbFile(Str(f, "File") is { } fn ? fn : "", Dbl(f, "MB"))).ToList(),
            LiveDbs: Each(Get(root, "LiveUserDatabases")).Select(d => new SapLiveDb(Str(d, "Name") is { } dn ? dn : "", Str(d, "State"), Dbl(d, "MB"))).ToList(),
            SetupResult: Str(setup, "FinalResult"),
            SetupFeatures: setupFeatures,
            SetupOrphanSignature: false,
            Dlls: Each(Get(drv, "Dlls")).Select(d => new SapDll(Str(d, "Dll") is { } dn ? dn : "", Str(d, "Version"))).ToList(),
            OdbcDrivers: Arr(Get(drv, "OdbcDriverList")),
            OdbcGhosts: Array.Empty<string>(),
            PendingCbs: Bool(pr, "ComponentBasedServicing"),
            PendingWu: Bool(pr, "WindowsUpdate"),
            PendingRename: Bool(pr, "PendingFileRename"),
            Wmi: Str(root, "WmiRepository"));
    }

    // ---------------------- total-parsing accessors ----------------------

    internal static System.Text.Json.JsonElement Get(System.Text.Json.JsonElement e, string n) =>
        e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(n, out var v) ? v : default;

    /// <summary>
    /// Enumerates a node as ZERO-OR-MORE elements, total over every shape: an
    /// array yields its elements, a single object yields itself, and
    /// null/absent/scalar yields NOTHING.
    /// </summary>
    internal static IEnumerable<System.Text.Json.JsonElement> Each(System.Text.Json.JsonElement e) => e.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Array => e.EnumerateArray().ToList(),
        System.Text.Json.JsonValueKind.Object => [e],
        _ => [],
    };
    /// <summary>
    /// A number is returned as its JSON text, so 1.50 stays "1.50". Booleans, null, objects, arrays
    /// and missing keys all give null.
    /// </summary>
    internal static string? Str(System.Text.Json.JsonElement e, string n)
    {
        var v = Get(e, n);
        return v.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => v.GetString(),
            System.Text.Json.JsonValueKind.Number => v.ToString(),
            _ => null,
        };
    }
    /// <summary>
    /// Only a literal JSON true counts: the string "true" or the number 1 gives false.
    /// </summary>
    internal static bool Bool(System.Text.Json.JsonElement e, string n) =>
        Get(e, n).ValueKind == System.Text.Json.JsonValueKind.True;
    /// <summary>
    /// A fraction or a value outside the int range fails TryGetInt32 and yields 0, so 3.5 gives 0,
    /// not 3.
    /// </summary>
    internal static int Int(System.Text.Json.JsonElement e, string n) =>
        Get(e, n).ValueKind == System.Text.Json.JsonValueKind.Number && Get(e, n).TryGetInt32(out var i) ? i : 0;
    /// <summary>
    /// Integers and decimals are both accepted. A non-number, such as the string "12", gives 0.
    /// </summary>
    internal static double Dbl(System.Text.Json.JsonElement e, string n) =>
        Get(e, n).ValueKind == System.Text.Json.JsonValueKind.Number ? Get(e, n).GetDouble() : 0d;
    /// <summary>
    /// Non-string items are dropped, so ["a", 1, null] gives ["a"]. A bare string is neither an
    /// array nor an object, so it gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> Arr(System.Text.Json.JsonElement e) =>
        Each(e).Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String).Select(x => x.GetString()!).ToList();
}
