using System.Text.RegularExpressions;

namespace Platform.Core.RegistryTools;

/// <summary>
/// Recognises Windows registry key paths.  Used when the user types or pastes one into the
/// editor, so that “test change” is only offered for something that actually looks like a key.
/// </summary>
public static partial class RegistryPaths
{
    /// <summary>
    /// A root-anchored key such as <c>HKCU\Software\…</c> (backslash separators only); a name may hold
    /// any other character, as in <c>HKCR\*</c>.
    /// </summary>
    [GeneratedRegex(@"^(HKLM|HKCU|HKCR|HKU|HKCC|HKEY_LOCAL_MACHINE|HKEY_CURRENT_USER|"
                  + @"HKEY_CLASSES_ROOT|HKEY_USERS|HKEY_CURRENT_CONFIG)(\\[^\\\r\n]+)+$",
        RegexOptions.IgnoreCase)]
    private static partial Regex KeyPath();

    /// <summary>
    /// Trailing backslashes are removed before matching, so "HKCU\Software\" is accepted; the
    /// length bounds reject short roots such as "HKU" and very long input before the regex runs.
    /// </summary>
    public static bool IsValidKey(string? path) =>
        path is { Length: > 3 and < 512 } && KeyPath().IsMatch(path.TrimEnd('\\'));
}
