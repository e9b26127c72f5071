using System.Buffers;
using Microsoft.Win32;

namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Reads Explorer's UserAssist record: how often and when each program was last
/// launched through the shell.
/// </summary>
/// <remarks>
/// Every value name is ROT13-encoded.
/// </remarks>
public static class UserAssist
{
    /// <summary>
    /// Only ASCII letters rotate; all other characters pass through, so applying this twice returns
    /// the input.
    /// </summary>
    public static string Rot13(string s) =>
        string.Create(s.Length, s, static (span, src) =>
        {
            for (var i = 0; i < src.Length; i++)
            {
                var c = src[i];
                span[i] = c is >= 'a' and <= 'z' ? (char)('a' + (c - 'a' + 13) % 26)
                        : c is >= 'A' and <= 'Z' ? (char)('A' + (c - 'A' + 13) % 26)
                        : c;
            }
        });

    public static UserAssistEntry? Parse(string encodedName, byte[] data, Func<Guid, string?> knownFolder)
    {
        // Any record not exactly 72 bytes long is skipped rather than read at the offsets below.
        if (data is not { Length: 72 })
            return null;

        var name = Rot13(encodedName);
        // Names starting "UEME_" are counters, not program paths, and yield no entry.
        if (name.StartsWith("UEME_", StringComparison.Ordinal))
            return null;

        var path = ExpandKnownFolder(name, knownFolder);
        if (path is null)
            return null;

        var count = BitConverter.ToInt32(data, 4);
        // A zero or out-of-range FILETIME leaves the last run unknown instead of throwing.
        var filetime = BitConverter.ToInt64(data, 60);
        return new UserAssistEntry(
            path,
            filetime > 0 && filetime < DateTime.MaxValue.ToFileTimeUtc() ? DateTimeOffset.FromFileTime(filetime) : null,
            Math.Max(0, count));
    }

    /// <summary>A name begins with the GUID of the known folder its remainder is relative to.</summary>
    private static string? ExpandKnownFolder(string name, Func<Guid, string?> knownFolder)
    {
        // A braced GUID is 38 characters, so '}' sits at index 37 and the path follows it.
        if (name.Length > 38 && name[0] == '{' && name[37] == '}'
            && Guid.TryParse(name[..38], out var id))
        {
            // An unknown folder GUID drops the entry rather than returning a relative path.
            if (knownFolder(id) is not { } root)
                return null;
            var rest = name[38..].TrimStart('\\');
            return rest.Length == 0 ? root : Path.Combine(root, rest);
        }

        // Without a GUID prefix only an absolute path is kept.
        return Path.IsPathRooted(name) ? name : null;
    }
}
