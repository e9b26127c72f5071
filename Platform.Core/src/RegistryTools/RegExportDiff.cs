using System.Text.RegularExpressions;

namespace Platform.Core.RegistryTools;

/// <summary>One difference between two .reg exports.</summary>
public sealed record RegDiffLine(string Key, string Change, string? Text);

/// <summary>
/// Compares two .reg exports of the same key.  Used by the portable Windows registry studio to
/// answer the one question that matters before a restore: “what does this backup actually
/// contain, and what would the current value be afterwards?”.
///
/// Values are compared by their raw text as written in the export; typed data such as hex
/// values is not decoded.
/// </summary>
public static partial class RegExportDiff
{
    [GeneratedRegex(@"^\[(?<key>.+)\]$")]
    private static partial Regex KeyLine();

    /// <summary>Parsed export: key path → (value name → raw text).</summary>
    public static Dictionary<string, Dictionary<string, string>> Parse(string text)
    {
        var keys = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;
        string? pending = null;
        string? pendingName = null;

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();

            // A value ending in a backslash continues on the next line, so the pieces are joined
            // with their leading indentation removed until a line no longer ends in one.
            if (pending is not null)
            {
                pending += line.TrimStart();
                if (pending.EndsWith('\\'))
                {
                    pending = pending[..^1];
                    continue;
                }
                // A continuation always follows an assignment inside a key, so current and
                // pendingName are set here.
                current![pendingName!] = pending;
                pending = null;
                pendingName = null;
                continue;
            }

            var isKey = KeyLine().Match(line);
            if (isKey.Success)
            {
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A key that appears twice is replaced by its later section, not merged with the
                // earlier one.
                keys[isKey.Groups["key"].Value] = current;
                continue;
            }

            // Values that come before the first key and the file's header line are ignored.
            if (current is null || line.Length == 0 || line.StartsWith("Windows Registry Editor", StringComparison.Ordinal))
                continue;

            var equals = FindAssignment(line);
            if (equals < 0)
                continue;

            var name = line[..equals];
            var value = line[(equals + 1)..];
            if (value.EndsWith('\\'))
            {
                pending = value[..^1];
                pendingName = name;
            }
            else
            {
                current[name] = value;
            }
        }

        return keys;
    }

    // The assignment follows either a quoted name (which may itself contain '=') or the default value.
    private static int FindAssignment(string line)
    {
        if (line.StartsWith('@'))
            return line.IndexOf('=');
        if (!line.StartsWith('"'))
            return -1;
        for (var i = 1; i < line.Length; i++)
        {
            // A backslash escapes the next character, so an escaped quote inside the name does not
            // end it; for "a\"b"=x this returns 6.
            if (line[i] == '\\') { i++; continue; }
            if (line[i] == '"')
                return i + 1 < line.Length && line[i + 1] == '=' ? i + 1 : -1;
        }
        return -1;
    }

    public static IReadOnlyList<RegDiffLine> Compare(string beforeText, string afterText)
    {
        var before = Parse(beforeText);
        var after = Parse(afterText);
        var lines = new List<RegDiffLine>();

        // Keys and value names are matched ignoring case, while the values themselves are compared
        // with exact ordinal text.
        foreach (var key in before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
        {
            var hadKey = before.TryGetValue(key, out var oldValues);
            var hasKey = after.TryGetValue(key, out var newValues);
            // For a key missing on one side only its value count is reported, not each of its
            // values.
            if (!hasKey)
                lines.Add(new RegDiffLine(key, "Key removed", $"{oldValues!.Count} value(s)"));
            else if (!hadKey)
                lines.Add(new RegDiffLine(key, "Key added", $"{newValues!.Count} value(s)"));
            else
                foreach (var name in oldValues!.Keys.Union(newValues!.Keys, StringComparer.OrdinalIgnoreCase)
                                               .Order(StringComparer.OrdinalIgnoreCase))
                {
                    var had = oldValues.TryGetValue(name, out var oldValue);
                    var has = newValues.TryGetValue(name, out var newValue);
                    if (had && !has)
                        lines.Add(new RegDiffLine(key, "Value removed", $"{name}={oldValue}"));
                    else if (!had && has)
                        lines.Add(new RegDiffLine(key, "Value added", $"{name}={newValue}"));
                    else if (!string.Equals(oldValue, newValue, StringComparison.Ordinal))
                        lines.Add(new RegDiffLine(key, "Value changed", $"{name}: {oldValue} → {newValue}"));
                }
        }

        return lines;
    }
}
