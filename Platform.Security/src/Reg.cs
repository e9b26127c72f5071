using System.Security;
using Microsoft.Win32;

namespace Platform.Security;

/// <summary>
/// Registry reads for the readers. A missing key or value, a value of another type, or a key this
/// account may not open reads as absent; nothing here throws for those.
/// </summary>
internal static class Reg
{
    /// <summary>A string value (REG_SZ, or REG_EXPAND_SZ expanded), or null.</summary>
    public static string? Str(RegistryHive hive, RegistryView view, string subKey, string name)
        => Read(hive, view, subKey, k => k.GetValue(name) as string);

    /// <summary>A DWORD value, or null.</summary>
    public static int? Int(RegistryHive hive, RegistryView view, string subKey, string name)
        => Read(hive, view, subKey, k => k.GetValue(name) is int i ? i : (int?)null);

    /// <summary>The names of the key's subkeys; none when the key cannot be opened.</summary>
    public static IEnumerable<string> SubKeys(RegistryHive hive, RegistryView view, string subKey)
        => Read(hive, view, subKey, k => k.GetSubKeyNames()) ?? [];

    /// <summary>Every string value of the key with its name; values of other types are left out.</summary>
    public static IEnumerable<(string Name, string Value)> StringValues(RegistryHive hive, RegistryView view, string subKey)
        => Read(hive, view, subKey, k => k.GetValueNames()
            .Select(n => (Name: n, Value: k.GetValue(n) as string))
            .Where(v => v.Value is not null)
            .Select(v => (v.Name, v.Value!))
            .ToList()) ?? [];

    private static T? Read<T>(RegistryHive hive, RegistryView view, string subKey, Func<RegistryKey, T?> read)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(subKey);
            return key is null ? default : read(key);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return default;
        }
    }
}
